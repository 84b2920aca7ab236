/*
 * Declares immutable records for asking a telemetry event buffer for events and for the page and
 * summary shapes that come back; no logic runs here.
 */
namespace Talletix.Services;

/// <summary>
/// Every parameter is optional and defaults to null, so `new OperationalTelemetryEventQuery()` is
/// valid with nothing set.
/// </summary>
public sealed record OperationalTelemetryEventQuery(
    long? AfterSequence = null,
    int? Take = null,
    IReadOnlyList<string>? EventTypes = null,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? Severities = null,
    DateTimeOffset? Since = null);

/// <summary>
/// Sequence bounds are nullable, while the totals are non-nullable longs.
/// </summary>
public sealed record OperationalTelemetryRecentEventsPage(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<OperationalTelemetryBufferedEvent> Items,
    int TotalCount,
    int FilteredCount,
    int ReturnedCount,
    long? FirstSequence,
    long? LatestSequence,
    long TotalRecorded,
    long DroppedCount,
    bool HasMore,
    bool Truncated);

/// <summary>
/// Holds per-event-type, per-category and per-severity counts as read-only dictionaries keyed by
/// string.
/// </summary>
public sealed record OperationalTelemetryEventBufferSummary(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    int Capacity,
    int TotalCount,
    long? FirstSequence,
    long? LatestSequence,
    long TotalRecorded,
    long DroppedCount,
    IReadOnlyDictionary<string, int> CountsByEventType,
    IReadOnlyDictionary<string, int> CountsByCategory,
    IReadOnlyDictionary<string, int> CountsBySeverity);
