/*
 * Immutable records describe one extractor-run anomaly, the runs it ignored, and a page of such
 * anomalies.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// IgnoredRuns defaults to null rather than an empty list, so callers must check for null before
/// enumerating it.
/// </summary>
public sealed record ExtractorRunAnomaly(
    string ExtractorId,
    string InputSignature,
    string Mode,
    string State,
    string Severity,
    string Message,
    ExtractorRunStat Latest,
    int BaselineRunCount,
    double? MedianItemCount,
    double? AverageItemCount,
    int? MinItemCount,
    int? MaxItemCount,
    double? ComparisonRatio,
    int? DeltaItemCount,
    ExtractorHistoryPolicy Policy,
    int IgnoredRunCount = 0,
    IReadOnlyList<ExtractorRunAnomalyIgnoredRun> IgnoredRuns = null);

public sealed record ExtractorRunAnomalyIgnoredRun(
    string StatId,
    string RunId,
    string Mode,
    string Status,
    string HealthState,
    bool? TraversalComplete,
    bool? Truncated,
    string Reason);

/// <summary>
/// Nothing here validates the counts, so Items may exceed Take or FilteredCount exceed TotalCount.
/// </summary>
public sealed record ExtractorRunAnomaliesPage(
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorRunAnomaly> Items);
