/*
 * Declares two immutable records: a page of extractor run statistics with total and filtered
 * counts plus paging position, and an anomaly query whose optional filters and thresholds fall
 * back to preset defaults.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// HasMore is stored as supplied; nothing here derives it from Skip, Take and the counts.
/// </summary>
public sealed record ExtractorRunStatsPage(
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<ExtractorRunStat> Items);

public sealed record ExtractorRunAnomalyQuery
{
    public string? ExtractorId { get; init; }

    public IReadOnlyList<string>? ExtractorIds { get; init; }

    public string? SourceKind { get; init; }

    public string? PipelineId { get; init; }

    public string? Mode { get; init; }

    public string? InputSignature { get; init; }

    public string? Severity { get; init; }

    public int Skip { get; init; }

    /// <summary>
    /// An unset query keeps Skip at zero and Take at 100, starting at offset zero.
    /// </summary>
    public int Take { get; init; } = 100;

    public int HistoryWindow { get; init; } = 10;

    public int MinBaselineRuns { get; init; } = 3;

    public int MinAbsoluteDelta { get; init; } = 10;

    public double DropRatio { get; init; } = 0.5d;

    public double SpikeRatio { get; init; } = 2d;

    public ExtractorHistoryPolicy? Policy { get; init; }
}
