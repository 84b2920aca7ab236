/*
 * Immutable records returned by queue operations: an enqueue outcome, a page of dead letters and a
 * dead-letter retry outcome, each naming its queue.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsQueueEnqueueResult(
    bool Success,
    string QueueName,
    string ClientKey,
    bool ClientKeyPersisted,
    int Priority,
    int MaxRetries,
    string GroupKey,
    int PayloadBytes,
    RemoteOpsQueueCountResult Counts);

public sealed record RemoteOpsQueueDeadLettersPage(
    string QueueName,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<RemoteOpsQueueDeadLetterSummary> Items);

/// <summary>
/// Pairs a dead-lettered item's key and time with that item's summary.
/// </summary>
public sealed record RemoteOpsQueueDeadLetterSummary(
    string ItemKey,
    DateTime DeadLetteredAt,
    RemoteOpsQueueItemSummary Item);

public sealed record RemoteOpsQueueDeadLetterRetryResult(
    bool Success,
    string QueueName,
    string ItemKey,
    RemoteOpsQueueCountResult Counts);
