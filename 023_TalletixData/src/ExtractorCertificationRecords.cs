/*
 * Plain immutable records with no logic: the fields of a certification work item to upsert, one
 * page of stored work items, where certification evidence came from, and the limits for reading
 * certification health.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record ExtractorCertificationWorkItemUpsert
{
    public required string RunId { get; init; }
    public required string ExtractorId { get; init; }
    public required int Ordinal { get; init; }
    public required string ExecutionFamily { get; init; }
    public required string State { get; init; }
    /// <summary>
    /// Unlike its neighbours this is not required, so it is 0 when an initializer leaves it out.
    /// </summary>
    public int Attempt { get; init; }
    public required string PlanItemJson { get; init; }
    public required string StatusJson { get; init; }
    public string? MaterialJson { get; init; }
    public string? TaskId { get; init; }
    public string? TabId { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
}

/// <summary>
/// Skip and Take give the page window and TotalCount the count across all pages; the record only
/// carries these values.
/// </summary>
public sealed record ExtractorCertificationWorkItemsPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorCertificationWorkItemRecord> Items);

public sealed record ExtractorCertificationProvenance(
    string SourceKind,
    string Origin,
    string? PipelineRunId = null,
    string? PipelineId = null,
    string? PipelineStageId = null,
    bool EligibleForExtractorLatest = true,
    string LatestRollupReason = "standalone_certification_updates_extractor_latest")
{
    /// <summary>
    /// Standalone evidence keeps the constructor defaults: no pipeline identifiers, and eligible
    /// for the extractor's latest result.
    /// </summary>
    public static ExtractorCertificationProvenance Standalone { get; } = new(
        "standaloneCertification",
        "extractor");

    /// <summary>
    /// Pipeline evidence always sets EligibleForExtractorLatest to false and records a reason
    /// string saying so.
    /// </summary>
    public static ExtractorCertificationProvenance PipelineExecution(
        string pipelineRunId,
        string pipelineId,
        string pipelineStageId) => new(
            "pipelineExecution",
            "pipeline",
            pipelineRunId,
            pipelineId,
            pipelineStageId,
            false,
            "pipeline_execution_evidence_excluded_from_standalone_extractor_latest");
}

public sealed record ExtractorCertificationHealthReadOptions(
    TimeSpan StaleAfter,
    int MaxRecordsPerCollection = 5000,
    int MaxDiagnostics = 1000,
    int MaxPayloadBytes = 8192,
    int MaxSamples = 5,
    int MaxSampleBytes = 2048)
{
    /// <summary>
    /// Only the staleness window is set here (seven days); every size and count limit keeps its
    /// declared default.
    /// </summary>
    public static ExtractorCertificationHealthReadOptions Default { get; } = new(
        StaleAfter: TimeSpan.FromDays(7));
}
