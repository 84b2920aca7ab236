/*
 * Immutable records carry a monitoring finding to insert or update, an optional filter with paging
 * over findings, and one page of results with its total count.
 */
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public sealed record MonitoringFindingUpsert
{
    public required string FindingId { get; init; }

    public required string TargetId { get; init; }

    public required string TargetKind { get; init; }

    public required string Kind { get; init; }

    public required string Severity { get; init; }

    public required string State { get; init; }

    public required string Summary { get; init; }

    /// <summary>
    /// The JSON text fields default to an empty array here and to empty objects below, so an upsert
    /// built without them still holds valid JSON.
    /// </summary>
    public string ChangedSignalsJson { get; init; } = "[]";

    public string EvidenceJson { get; init; } = "{}";

    public string PolicyJson { get; init; } = "{}";

    public required string ObservationId { get; init; }

    public required DateTimeOffset FirstObservedAt { get; init; }

    public required DateTimeOffset LastObservedAt { get; init; }

    public int OccurrenceCount { get; init; } = 1;

    public DateTimeOffset? AcknowledgedAt { get; init; }

    public string? AcknowledgedBy { get; init; }
}

public sealed record MonitoringFindingQuery
{
    /// <summary>
    /// Every filter field is optional and stays null unless set.
    /// </summary>
    public string? TargetId { get; init; }

    public string? TargetKind { get; init; }

    public string? Kind { get; init; }

    public string? Severity { get; init; }

    public string? State { get; init; }

    public int Skip { get; init; }

    /// <summary>
    /// Skip defaults to 0 and Take to 100, so a query with no paging set names the first 100 items.
    /// </summary>
    public int Take { get; init; } = 100;
}

/// <summary>
/// Pairs one slice of items with its paging values and total count, with HasMore telling whether
/// another page follows.
/// </summary>
public sealed record MonitoringFindingPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringFindingRecord> Items);
