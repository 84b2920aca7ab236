/*
 * Immutable per-queue record of state-keyed counts and named count figures, plus a flag for
 * whether the queue has a declared worker pool.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsQueueSummary(
    string QueueName,
    bool DeclaredWorkerPool,
    IReadOnlyDictionary<string, int> CountsByState,
    int PendingCount,
    int CheckedOutCount,
    int CompletedCount,
    int DeadLetterCount,
    int TotalCount);
