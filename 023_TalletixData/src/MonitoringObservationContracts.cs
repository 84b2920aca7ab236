/*
 * Defines immutable record shapes for monitoring observations: a write payload with a required
 * observation id, target and state, a query of optional filters plus paging, and a page result
 * that carries the matched total beside the returned items.
 */
namespace Talletix.Data;

public sealed record MonitoringObservationUpsert
{
    public required string ObservationId { get; init; }

    public string? CampaignId { get; init; }

    public required string TargetId { get; init; }

    public required string TargetKind { get; init; }

    public required string Mode { get; init; }

    public required string State { get; init; }

    public string? Status { get; init; }

    public string? HealthState { get; init; }

    public string? Fingerprint { get; init; }

    public string? PreviousFingerprint { get; init; }

    public string? SourceUrl { get; init; }

    public string? FinalUrl { get; init; }

    public string? Platform { get; init; }

    public int? ItemCount { get; init; }

    public bool? TraversalComplete { get; init; }

    /// <summary>
    /// The JSON text fields default to an empty object, or for changed signals an empty array, so a
    /// payload built without them still holds valid JSON.
    /// </summary>
    public string SignalsJson { get; init; } = "{}";

    public string ChangedSignalsJson { get; init; } = "[]";

    public string EvidenceJson { get; init; } = "{}";

    public string PolicyJson { get; init; } = "{}";

    public string? ErrorClass { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? FinishedAt { get; init; }

    public DateTimeOffset? ObservedAt { get; init; }

    public long? DurationMs { get; init; }
}

/// <summary>
/// Every filter is nullable, so each one can be left unset independently.
/// </summary>
public sealed record MonitoringObservationQuery
{
    public string? CampaignId { get; init; }

    public string? TargetId { get; init; }

    public string? TargetKind { get; init; }

    public string? State { get; init; }

    public string? Status { get; init; }

    public DateTimeOffset? From { get; init; }

    public DateTimeOffset? To { get; init; }

    public int Skip { get; init; }

    /// <summary>
    /// Without explicit values, a query skips nothing and takes 100 items.
    /// </summary>
    public int Take { get; init; } = 100;
}

/// <summary>
/// Echoes the Skip and Take in effect next to TotalCount and a HasMore flag.
/// </summary>
public sealed record MonitoringObservationPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringObservationRecord> Items);
