/*
 * Holds one extractor certification run as an immutable positional record: run identity and
 * timing, JSON payloads for inputs, requests, status and health counts and export paths, plus a
 * list of diagnostics.
 */
using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// Omitting the trailing arguments yields a standalone-certification record with null pipeline ids
/// and eligibility for the extractor-latest rollup; both timestamps and the summary fields may be
/// null.
/// </summary>
public sealed record ExtractorCertificationRunRecord(
    string Key,
    string Schema,
    string RunId,
    string Mode,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    ExtractorCertificationJsonPayload InputSummary,
    ExtractorCertificationJsonPayload Requested,
    ExtractorCertificationJsonPayload CountsByStatus,
    ExtractorCertificationJsonPayload CountsByHealthState,
    ExtractorCertificationJsonPayload ExportPaths,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    string SourceKind = "standaloneCertification",
    string Origin = "extractor",
    string? PipelineRunId = null,
    string? PipelineId = null,
    string? PipelineStageId = null,
    bool EligibleForExtractorLatest = true,
    string LatestRollupReason = "standalone_certification_updates_extractor_latest",
    string? ExtractorId = null,
    string? Status = null,
    string? HealthState = null,
    int? ItemCount = null,
    int? ResultCount = null,
    string? PlanHash = null);
