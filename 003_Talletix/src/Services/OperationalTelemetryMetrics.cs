/*
 * Immutable positional records that carry integer counts for tasks, queues and a ledger, each with
 * string-keyed count dictionaries; the queue record nests a list of per-queue item records.
 */
using System.Collections.Generic;

namespace Talletix.Services
{
    /// <summary>
    /// Record equality compares the dictionary by reference unless its concrete type overrides
    /// Equals.
    /// </summary>
    public sealed record OperationalTelemetryTaskMetrics(
        int RunningCount,
        int TotalKnownCount,
        IReadOnlyDictionary<string, int> CountsByStatus);

    /// <summary>
    /// Top-level counts are passed in independently of Items; the record computes no sums.
    /// </summary>
    public sealed record OperationalTelemetryQueueMetrics(
        int TotalCount,
        int PendingCount,
        int CheckedOutCount,
        int CompletedCount,
        int DeadLetterCount,
        bool Truncated,
        IReadOnlyDictionary<string, int> TotalsByState,
        IReadOnlyList<OperationalTelemetryQueueItemMetrics> Items);

    public sealed record OperationalTelemetryQueueItemMetrics(
        string QueueName,
        int PendingCount,
        int CheckedOutCount,
        int CompletedCount,
        int DeadLetterCount,
        int TotalCount,
        IReadOnlyDictionary<string, int> CountsByState);

    /// <summary>
    /// Available is a separate flag that the record does not link to any count.
    /// </summary>
    public sealed record OperationalTelemetryLedgerMetrics(
        bool Available,
        int TotalRuns,
        int TotalItems,
        int RetryReadyCount,
        int ActiveLeaseCount,
        int ExpiredLeaseCount,
        int AttentionCount,
        IReadOnlyDictionary<string, int> RunCountsByStatus,
        IReadOnlyDictionary<string, int> ItemCountsByState,
        IReadOnlyDictionary<string, int> ItemCountsByStage);
}
