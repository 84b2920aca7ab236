/*
 * Keeps the most recent telemetry envelopes in a bounded in-memory queue, numbering each with a
 * sequence that keeps increasing across evictions. Record appends under a lock and evicts the
 * oldest entries once the count exceeds Capacity, counting them as dropped. GetRecent and
 * GetSummary each work from a single locked snapshot, so the counts and sequence bounds in one
 * result agree. They then filter or group that copy outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talletix.Services;

public sealed class OperationalTelemetryEventBuffer : IOperationalTelemetryEventBuffer
{
    private readonly object _lock = new();
    private readonly Queue<OperationalTelemetryBufferedEvent> _events = new();
    private long _latestSequence;
    private long _totalRecorded;
    private long _droppedCount;
    public OperationalTelemetryEventBuffer() : this(1000) { }
    public OperationalTelemetryEventBuffer(int capacity)
    {
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Telemetry event buffer capacity must be positive.");

        Capacity = capacity;
    }
    public int Capacity { get; }
    public int MaxPageSize => 1000;
    public OperationalTelemetryBufferedEvent Record(OperationalTelemetryEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        lock (_lock)
        {
            // Sequences start at 1 and are assigned inside the lock, so they rise by one per
            // record. Evictions leave gaps only at the front of the queue: with capacity 3, after
            // five records the queue holds 3, 4 and 5, and DroppedCount is 2.
            var record = new OperationalTelemetryBufferedEvent(++_latestSequence, envelope);
            _events.Enqueue(record);
            _totalRecorded++;
            while (_events.Count > Capacity)
            {
                _events.Dequeue();
                _droppedCount++;
            }
            return record;
        }
    }
    public OperationalTelemetryRecentEventsPage GetRecent(OperationalTelemetryEventQuery query)
    {
        var snapshot = Snapshot();
        // A missing Take means 100. Values are clamped to 1..1000, so Take 0 returns one item and
        // Take 5000 returns at most 1000.
        var take = Math.Clamp(query.Take ?? 100, 1, MaxPageSize);
        // The filtered set is materialized so FilteredCount covers all matches, not just the
        // returned page.
        var filtered = ApplyFilters(snapshot.Items, query).ToArray();
        var page = filtered.Take(take).ToArray();
        // Items stay oldest first, so the page holds the oldest matching events and HasMore
        // signals newer matches beyond it. Passing the last returned Sequence as AfterSequence
        // fetches the next page.
        var hasMore = filtered.Length > page.Length;
        return new OperationalTelemetryRecentEventsPage(
            SchemaVersion: 1,
            GeneratedAt: DateTimeOffset.UtcNow,
            Items: page,
            TotalCount: snapshot.Items.Length,
            FilteredCount: filtered.Length,
            ReturnedCount: page.Length,
            FirstSequence: snapshot.FirstSequence,
            LatestSequence: snapshot.LatestSequence,
            TotalRecorded: snapshot.TotalRecorded,
            DroppedCount: snapshot.DroppedCount,
            HasMore: hasMore,
            Truncated: hasMore);
    }
    public OperationalTelemetryEventBufferSummary GetSummary()
    {
        var snapshot = Snapshot();
        return new OperationalTelemetryEventBufferSummary(
            SchemaVersion: 1,
            GeneratedAt: DateTimeOffset.UtcNow,
            Capacity: Capacity,
            TotalCount: snapshot.Items.Length,
            FirstSequence: snapshot.FirstSequence,
            LatestSequence: snapshot.LatestSequence,
            TotalRecorded: snapshot.TotalRecorded,
            DroppedCount: snapshot.DroppedCount,
            CountsByEventType: CountBy(snapshot.Items, item => item.Envelope.EventType),
            CountsByCategory: CountBy(snapshot.Items, item => item.Envelope.Category),
            CountsBySeverity: CountBy(snapshot.Items, item => item.Envelope.Severity));
    }

    /// <summary>
    /// Copying the queue and reading the counters in one lock keeps FirstSequence, LatestSequence,
    /// TotalRecorded and DroppedCount consistent with Items. Both sequence bounds are null when the
    /// buffer is empty.
    /// </summary>
    private SnapshotData Snapshot()
    {
        lock (_lock)
        {
            var items = _events.ToArray();
            return new SnapshotData(
                items,
                items.Length == 0 ? null : items[0].Sequence,
                items.Length == 0 ? null : items[^1].Sequence,
                _totalRecorded,
                _droppedCount);
        }
    }

    private static IEnumerable<OperationalTelemetryBufferedEvent> ApplyFilters(
        IEnumerable<OperationalTelemetryBufferedEvent> items,
        OperationalTelemetryEventQuery query)
    {
        IEnumerable<OperationalTelemetryBufferedEvent> filtered = items;

        if (query.AfterSequence is { } afterSequence)
            filtered = filtered.Where(item => item.Sequence > afterSequence);

        // Since is inclusive: events whose OccurredAt equals it are kept.
        if (query.Since is { } since)
            filtered = filtered.Where(item => item.Envelope.OccurredAt >= since);

        filtered = FilterStrings(filtered, query.EventTypes, item => item.Envelope.EventType);
        filtered = FilterStrings(filtered, query.Categories, item => item.Envelope.Category);
        filtered = FilterStrings(filtered, query.Severities, item => item.Envelope.Severity);

        return filtered;
    }

    private static IEnumerable<OperationalTelemetryBufferedEvent> FilterStrings(
        IEnumerable<OperationalTelemetryBufferedEvent> items,
        IReadOnlyList<string>? acceptedValues,
        Func<OperationalTelemetryBufferedEvent, string> selector)
    {
        // A null or empty list, or one made only of blank entries, applies no filter rather than
        // matching nothing.
        if (acceptedValues is null || acceptedValues.Count == 0)
            return items;

        // Accepted values are trimmed and compared ignoring case, but the event's own value is not
        // trimmed, so an event type stored as " Error" does not match "Error".
        var accepted = acceptedValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (accepted.Count == 0)
            return items;

        return items.Where(item => accepted.Contains(selector(item)));
    }

    private static IReadOnlyDictionary<string, int> CountBy(
        IEnumerable<OperationalTelemetryBufferedEvent> items,
        Func<OperationalTelemetryBufferedEvent, string> selector)
    {
        // Blank values are left out of the counts, and keys are grouped ignoring case. For
        // example, "Error" and "error" add to one entry keyed by whichever spelling appears first.
        return items
            .Select(selector)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
    }

    private sealed record SnapshotData(
        OperationalTelemetryBufferedEvent[] Items,
        long? FirstSequence,
        long? LatestSequence,
        long TotalRecorded,
        long DroppedCount);
}
