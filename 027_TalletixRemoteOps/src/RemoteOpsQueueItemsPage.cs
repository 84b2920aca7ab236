/*
 * Immutable record for one page of a queue's item summaries, with an optional state filter,
 * skip/take position, total count and a flag for further pages.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsQueueItemsPage(
    string QueueName,
    string? State,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<RemoteOpsQueueItemSummary> Items);
