/*
 * Holds an immutable snapshot of one certification run's status: state and timing, per-state item
 * counts, one page of item statuses bounded by Skip, Take and HasMore, status and health tallies,
 * diagnostics and origin fields.
 */
namespace Talletix.Data;

/// <summary>
/// Trailing parameters are optional and, when omitted, take the standalone-certification defaults;
/// Resources stays null unless passed, because null! only silences the nullable warning.
/// </summary>
public sealed record ExtractorCertificationRunStatusResult(
    string RunId,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Mode,
    bool CancellationRequested,
    int PlannedCount,
    int CompletedCount,
    int RunningCount,
    int FailedCount,
    int CancelledCount,
    int BlockedCount,
    int QueuedCount,
    int TerminalCount,
    int RetryableCount,
    ExtractorCertificationRunLimits Limits,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorCertificationRunItemStatus> Items,
    IReadOnlyDictionary<string, int> CountsByStatus,
    IReadOnlyDictionary<string, int> CountsByHealthState,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    string SourceKind = "standaloneCertification",
    string Origin = "extractor",
    string? PipelineRunId = null,
    string? PipelineId = null,
    string? PipelineStageId = null,
    bool EligibleForExtractorLatest = true,
    string LatestRollupReason = "standalone_certification_updates_extractor_latest",
    ExtractorCertificationResourceStatus Resources = null!,
    string PlanHash = "");
