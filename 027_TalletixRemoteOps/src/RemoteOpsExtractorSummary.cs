/*
 * Describes one extractor as an immutable record that gathers its identity, source metadata,
 * implementation location, certification defaults, history policy and validation outcome, with
 * error and warning counts kept beside the diagnostic issues.
 */
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.RemoteOps;

/// <summary>
/// As a positional record it gets value equality, so two summaries are equal only when every member
/// is equal under its own Equals, which for the lists and dictionary means the same instance. The
/// last three parameters are optional, so a caller without linked certification data gets false and
/// two nulls.
/// </summary>
public sealed record RemoteOpsExtractorSummary(
    string Id,
    string Label,
    string SourcePath,
    string Profile,
    string Domain,
    ExtractorSourceMetadata Source,
    IReadOnlyDictionary<string, string> ExtractorRefs,
    string Description,
    string WorkflowName,
    string WorkerQueueName,
    string ImplementationKind,
    string ImplementationPath,
    string ImplementationExport,
    string Language,
    bool ImplementationPathIsSafe,
    bool ImplementationPathExists,
    IReadOnlyList<string> TargetDomains,
    IReadOnlyList<string> SideEffects,
    IReadOnlyList<string> Tags,
    string Maturity,
    bool Certifiable,
    string DefaultCertificationMode,
    int? DefaultTimeoutMs,
    int? DefaultMaxResults,
    ExtractorCertificationModeOptions QuickCertification,
    ExtractorCertificationModeOptions CoverageCertification,
    ExtractorHistoryPolicy HistoryPolicy,
    string ValidationState,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<RemoteOpsExtractorDiagnostic> Issues,
    bool LinkedCertificationTarget = false,
    ExtractorLinkedCertificationReadiness? LinkedCertificationReadiness = null,
    IReadOnlyList<string>? LinkedCertificationRoles = null);
