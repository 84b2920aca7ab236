/*
 * Immutable record holding one queue's item counts, keyed by state string, alongside separate
 * pending, checked-out, completed, dead-letter and total figures.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsQueueCountResult(
    string QueueName,
    IReadOnlyDictionary<string, int> CountsByState,
    int PendingCount,
    int CheckedOutCount,
    int CompletedCount,
    int DeadLetterCount,
    int TotalCount);
