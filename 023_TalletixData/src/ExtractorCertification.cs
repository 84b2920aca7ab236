/*
 * Immutable records describing extractor certification: one holds API and browser concurrency
 * limits beside the current active counts, and one holds a single extractor's run with its state,
 * timing, errors and diagnostics.
 */
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// Each concurrency limit sits beside its active count, followed by the extractor, task and tab
/// identifiers that are active.
/// </summary>
public sealed record ExtractorCertificationResourceStatus(
    int ApiConcurrencyLimit,
    int BrowserConcurrencyLimit,
    int ActiveApiCount,
    int ActiveBrowserCount,
    int ActiveTabCount,
    IReadOnlyList<string> ActiveExtractorIds,
    IReadOnlyList<string> ActiveTaskIds,
    IReadOnlyList<string> ActiveTabIds);

/// <summary>
/// Unless a caller overrides them, the trailing defaults describe a standalone certification run
/// that may update the extractor's latest result, with pipeline identifiers left null.
/// </summary>
public sealed record ExtractorCertificationRunItemStatus(
    string ExtractorId,
    string? Label,
    string? Mode,
    string? ExecutionFamily,
    string State,
    string Status,
    string HealthState,
    string? TaskId,
    string? TabId,
    int Attempt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    int? ItemCount,
    JsonElement? InputSummary,
    string? ErrorClass,
    string? ErrorMessage,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    string SourceKind = "standaloneCertification",
    string Origin = "extractor",
    string? PipelineRunId = null,
    string? PipelineId = null,
    string? PipelineStageId = null,
    bool EligibleForExtractorLatest = true,
    string LatestRollupReason = "standalone_certification_updates_extractor_latest",
    ExtractorCertificationStageStatus? DiscoveryStage = null,
    IReadOnlyList<ExtractorCertificationLinkedStageResult>? LinkedStages = null);
