/*
 * Defines validated records for previewing and freezing a workspace discovery candidate, plus an
 * inventory of counts that describes that candidate. The two commands check their ids, versions,
 * digests and idempotency keys through shared requirement helpers. The inventory checks that its
 * counts fall in range and agree with each other, and ValidateReview also matches them against a
 * review summary. FromReview builds an inventory by counting the stages and files of a candidate
 * review's plan.
 */
using System.Linq;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

// These bounded Workspace workflow facts contain only opaque ids, versions, SHA-256 digests,
// idempotency keys, and counts. They never carry file paths, file content, or generated content.
public sealed record WorkspacePreviewDiscoveryCandidateCommand(string DraftId, string ExpectedDraftVersion, string ValidationDigest, string IdempotencyKey)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(ExpectedDraftVersion);
        WorkspaceRevisionHash.RequireSha256(ValidationDigest);
        WorkspaceAuthoringContractText.RequireIdempotencyKey(IdempotencyKey);
    }
}

public sealed record WorkspaceFreezeDiscoveryCandidateCommand(string PreviewId,
    string ConfirmationToken, string IdempotencyKey)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(PreviewId);
        // The confirmation token must have the same SHA-256 digest format as the validation
        // digest.
        WorkspaceRevisionHash.RequireSha256(ConfirmationToken);
        WorkspaceAuthoringContractText.RequireIdempotencyKey(IdempotencyKey);
    }
}

public sealed record WorkspaceDiscoveryCandidateInventory(int SourceFileCount,
    int ExtractorCount, int ApiDiscoveryCount, int BrowserDiscoveryCount, int DocumentCount,
    int LinkedParentCount, int IncludedSourceFiles, int GeneratedFiles)
{
    public int DiscoveryCount => ApiDiscoveryCount + BrowserDiscoveryCount;

    public void Validate()
    {
        // Example: 2 api and 1 browser discovery with 3 documents gives DiscoveryCount 3, so
        // ExtractorCount must be 6, GeneratedFiles at least 3, and LinkedParentCount at most 3,
        // nonzero only because documents exist.
        if (SourceFileCount is < 1 or > 100_000 || ExtractorCount is < 1 or > 10_000 ||
            ApiDiscoveryCount is < 0 or > 10_000 || BrowserDiscoveryCount is < 0 or > 10_000 ||
            DocumentCount is < 0 or > 10_000 || DiscoveryCount < 1 ||
            DiscoveryCount + DocumentCount != ExtractorCount ||
            LinkedParentCount < 0 || LinkedParentCount > DiscoveryCount ||
            (LinkedParentCount > 0 && DocumentCount == 0) ||
            IncludedSourceFiles is < 1 || IncludedSourceFiles > SourceFileCount ||
            GeneratedFiles < DiscoveryCount || GeneratedFiles > 100_000)
        {
            throw Invalid();
        }
    }
    // The counts must agree with a ready review summary.
    public void ValidateReview(WorkspaceCandidateReviewSummary review)
    {
        // Both records are checked first, so the comparisons below only see counts that are
        // already in range.
        Validate();
        review.Validate();
        // Example: 10 source files, 7 included and 4 generated need a ready review with
        // IncludedFileCount 11 and ExcludedFileCount 3.
        if (!review.Ready || review.IncludedFileCount !=
                (long)IncludedSourceFiles + GeneratedFiles ||
            review.ExcludedFileCount != SourceFileCount - IncludedSourceFiles)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Api and browser counts use exact ExecutionFamily matches, so stages of any other family
    /// count toward neither. Linked parents are stages with document targets, and included source
    /// files are plan files with empty generated content. Nothing here is validated, so the caller
    /// must call Validate.
    /// </summary>
    public static WorkspaceDiscoveryCandidateInventory FromReview(
        WorkspaceDiscoveryCandidateReview review) => new(
        review.Plan.SourceFileCount, review.Plan.ExtractorCount,
        review.Plan.Stages.Count(static row =>
            row.Stage.Definition.CatalogEntry.ExecutionFamily == "api"),
        review.Plan.Stages.Count(static row =>
            row.Stage.Definition.CatalogEntry.ExecutionFamily == "browser"),
        review.Plan.DocumentCount,
        review.Plan.Stages.Count(
            static row => row.Stage.Definition.DocumentTargets.Count != 0),
        review.Plan.Files.Count(static file => file.GeneratedContent.IsEmpty),
        review.Review.GeneratedFiles.Count);

    // Generic diagnostics intentionally omit counts, ids, labels, paths, and content.
    internal static WorkspaceAuthoringContractException Invalid() =>
        new("discovery-candidate-contract",
            "The whole discovery candidate record is invalid or inconsistent.", null);
}
