namespace Talletix.Data;

/// <summary>
/// Upsert payload for a unified extractor run-stat row.
///
/// <para>
/// Persistence is append-only at the run level (one row per execution), but this
/// request still follows the existing backend upsert mechanic so it can be replayed
/// safely through StratQueue.
/// </para>
/// </summary>
public sealed record ExtractorRunStatUpsert {

    public required string StatId { get; init; }

    /// <summary>
    /// <c>extract</c> for preview/validation flows,
    /// <c>execute</c> for real pipeline execution.
    /// </summary>
    public required string SourceKind { get; init; }  // execute|extract

    public string? RunId { get; init; }
    public string? ResultId { get; init; }
    public string? PipelineId { get; init; }
    public required string ExtractorId { get; init; }

    public string? Mode { get; init; }
    public string? Status { get; init; }
    public string? HealthState { get; init; }

    /// <summary>
    /// Counts are nullable so a count that was never reported stays null rather than reading as
    /// zero.
    /// </summary>
    public int? ItemCount { get; init; }
    public int? ValidCount { get; init; }
    public int? MappedCount { get; init; }
    public int? EnqueuedCount { get; init; }
    public int? DuplicatesSkipped { get; init; }

    public string? InputSignature { get; init; }
    public string? SourceUrl { get; init; }

    public bool? TraversalComplete { get; init; }
    public bool? Truncated { get; init; }

    /// <summary>
    /// Held as raw JSON text; this record neither parses nor validates it.
    /// </summary>
    public string? SummaryJson { get; init; }

    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    /// <summary>
    /// Nothing here derives DurationMs from StartedAt and FinishedAt, so callers must keep the
    /// three consistent.
    /// </summary>
    public long? DurationMs { get; init; }

    public string? WorkflowName { get; init; }
    public string? WorkerQueueName { get; init; }

    public string? ErrorClass { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Query payload for unified extractor run-stat read APIs.
/// </summary>
public sealed record ExtractorRunStatsQuery {

    public string? ExtractorId { get; init; }
    public string? SourceKind { get; init; }
    public string? PipelineId { get; init; }
    public string? Mode { get; init; }
    public string? Status { get; init; }
    public string? HealthState { get; init; }
    public string? InputSignature { get; init; }

    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }

    public int Skip { get; init; }
    /// <summary>
    /// Take defaults to 100 and Skip to 0 when a caller sets neither; this record does not clamp
    /// them or reject negative values.
    /// </summary>
    public int Take { get; init; } = 100;
}
