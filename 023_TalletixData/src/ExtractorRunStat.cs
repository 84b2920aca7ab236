/*
 * Holds one immutable snapshot of an extractor run's identifiers, counts, status, timing and error
 * details, with value equality supplied by the positional record.
 */
using System;

namespace Talletix.Data;

/// <summary>
/// The four trailing parameters are optional and default to an unsuperseded run, with false, no
/// timestamp, no comparable run id and no comparison basis, so construction may leave them out.
/// </summary>
public sealed record ExtractorRunStat(
    string StatId,
    string? SourceKind,
    string? RunId,
    string? ResultId,
    string? PipelineId,
    string? ExtractorId,
    string? Mode,
    string Status,
    string HealthState,
    int? ItemCount,
    int? ValidCount,
    int? MappedCount,
    int? EnqueuedCount,
    int? DuplicatesSkipped,
    string? InputSignature,
    string? SourceUrl,
    bool? TraversalComplete,
    bool? Truncated,
    string? SummaryJson,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset ObservedAt,
    long? DurationMs,
    string? WorkflowName,
    string? WorkerQueueName,
    string? ErrorClass,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool SupersededByHealthyCoverageRun = false,
    DateTimeOffset? SupersededAt = null,
    string? LatestComparableHealthyRunId = null,
    string? SupersededComparisonBasis = null);
