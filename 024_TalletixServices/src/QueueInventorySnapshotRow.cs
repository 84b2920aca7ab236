/*
 * Holds one queue's name with its pending, checked-out and dead-letter counts.
 */
namespace Talletix.Services;

public sealed record QueueInventorySnapshotRow(
    string Name,
    int PendingCount,
    int CheckedOutCount,
    int DeadLetterCount);
