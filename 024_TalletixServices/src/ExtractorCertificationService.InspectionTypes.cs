/*
 * Declares private nested records that carry page-selector evidence, traversal evidence and
 * linked-child outcomes for certification, with shared static instances and factories for the
 * not-required, downgrade and failed cases.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;
using Json.Schema;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService : IExtractorCertificationService
{
    private sealed partial record CertificationResultMaterial
    {
    }

    /// <summary>
    /// Records whether a page match was required, whether an inspection ran and matched, the
    /// per-selector evidence, and an optional error message.
    /// </summary>
    private sealed record PageEvidenceInspection(
        bool RequiresPageMatch,
        bool Inspected,
        bool Matched,
        IReadOnlyList<PageSelectorEvidence> Selectors,
        string? Error)
    {
        /// <summary>
        /// Single shared instance for when no page match is required: all three flags are false,
        /// the selector list is empty and the error is null.
        /// </summary>
        public static PageEvidenceInspection NotRequired { get; } =
            new(false, false, false, [], null)
        ;
    }

    /// <summary>
    /// Count and Error are both nullable, so a selector entry can carry a count, an error, or
    /// neither.
    /// </summary>
    private sealed record PageSelectorEvidence(
        string Selector,
        int? Count,
        string? Error)
    {
    }

    private sealed record TraversalEvidenceInspection(
        bool ShouldDowngradeHealthy,
        string? ErrorClass,
        string? ErrorMessage,
        ExtractorCertificationDiagnostic? Diagnostic)
    {
        /// <summary>
        /// Shared result meaning the healthy state stays as is: the flag is false and the class,
        /// message and diagnostic are all null.
        /// </summary>
        public static TraversalEvidenceInspection NotRequired { get; } = new(
            ShouldDowngradeHealthy: false,
            ErrorClass: null,
            ErrorMessage: null,
            Diagnostic: null)
        ;

        /// <summary>
        /// Sets the downgrade flag to true and requires a non-null class, message and diagnostic,
        /// unlike the not-required result.
        /// </summary>
        public static TraversalEvidenceInspection Downgrade(
            string errorClass,
            string errorMessage,
            ExtractorCertificationDiagnostic diagnostic)
            => new(
                ShouldDowngradeHealthy: true,
                ErrorClass: errorClass,
                ErrorMessage: errorMessage,
                Diagnostic: diagnostic)
        ;
    }

    private sealed record LinkedCandidate(
        string Url,
        JsonElement Item,
        string SampleId);

    private sealed record LinkedChildResult(
        CertificationResultMaterial Material,
        LinkedSchemaValidation Schema)
    {
        /// <summary>
        /// Builds a child result in the failed, script_bug and broken states with zero items and no
        /// stage or input data, and passes the same error message to the schema failure.
        /// </summary>
        public static LinkedChildResult Failed(string errorClass, string errorMessage)
            => new(
                new CertificationResultMaterial(
                    State: "failed",
                    Status: "script_bug",
                    HealthState: "broken",
                    ItemCount: 0,
                    ItemSamples: [],
                    EvidenceSummary: null,
                    ErrorClass: errorClass,
                    ErrorMessage: errorMessage,
                    Diagnostics: [],
                    ExecutionItems: null,
                    ExecutionItemsTruncated: false,
                    InputSummary: null,
                    TraversalComplete: null,
                    Truncated: null,
                    DiscoveryStage: null,
                    LinkedStages: null),
                LinkedSchemaValidation.Failed(errorMessage))
        ;
    }
}
