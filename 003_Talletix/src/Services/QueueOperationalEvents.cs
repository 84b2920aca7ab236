/*
 * Immutable records describing queue activity and each item's lifecycle; each derives from
 * QueueOperationalEvent, which passes the timestamp on to OperationalEvent and adds the queue
 * name.
 */
namespace Talletix.Services;

public abstract record QueueOperationalEvent(DateTimeOffset OccurredAt, string QueueName) : OperationalEvent(OccurredAt);

public sealed record QueueChangedEvent(DateTimeOffset OccurredAt, string QueueName, string Reason) : QueueOperationalEvent(OccurredAt, QueueName);

public sealed record QueueItemEnqueuedEvent(DateTimeOffset OccurredAt, string QueueName, int Priority, string GroupKey) : QueueOperationalEvent(OccurredAt, QueueName);

/// <summary>
/// CheckoutId is the value the commit and abort events repeat, which is how those events are
/// matched back to this dequeue.
/// </summary>
public sealed record QueueItemDequeuedEvent(DateTimeOffset OccurredAt, string QueueName, string CheckoutId, string Strategy) : QueueOperationalEvent(OccurredAt, QueueName);

public sealed record QueueItemCommittedEvent(DateTimeOffset OccurredAt, string QueueName, string CheckoutId) : QueueOperationalEvent(OccurredAt, QueueName);

/// <summary>
/// Error is nullable, so an abort may carry no message.
/// </summary>
public sealed record QueueItemAbortedEvent(DateTimeOffset OccurredAt, string QueueName, string CheckoutId, string? Error) : QueueOperationalEvent(OccurredAt, QueueName);

/// <summary>
/// Dead-letter and retry events identify the item by ItemId rather than by a checkout.
/// </summary>
public sealed record QueueItemDeadLetteredEvent(DateTimeOffset OccurredAt, string QueueName, string ItemId, string Reason) : QueueOperationalEvent(OccurredAt, QueueName);

public sealed record QueueItemRetriedEvent(DateTimeOffset OccurredAt, string QueueName, string ItemId) : QueueOperationalEvent(OccurredAt, QueueName);
