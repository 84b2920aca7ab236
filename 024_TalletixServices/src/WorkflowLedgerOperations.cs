/*
 * Immutable records carry the result of checking workflow ledger items for requeue: per-item queue
 * linkage, an eligibility verdict with status and texts, a preview that tallies verdicts, and a
 * per-item requeue outcome.
 */
using Talletix.Data;

namespace Talletix.Services;

public sealed record WorkflowLedgerQueueLinkage(
    string QueueName,
    string QueueItemId,
    string PayloadJson,
    int Priority,
    int MaxRetries,
    string GroupKey,
    string SourceText,
    string SourceEventText,
    bool PendingQueueItemExists,
    bool DeadLetterQueueItemExists,
    string MatchingQueueItemId,
    string StatusText,
    bool CanRequeue);

public sealed record WorkflowLedgerRequeueEligibility(
    WorkflowItem Item,
    WorkflowLedgerQueueLinkage Linkage,
    WorkflowLedgerRequeueEligibilityStatus Status,
    bool CanRequeue,
    string StatusText,
    string ReasonText,
    string RecommendedActionText);

public sealed record WorkflowLedgerRequeuePreview(
    IReadOnlyList<WorkflowLedgerRequeueEligibility> Items)
{
    public int Requested => Items.Count;

    /// <summary>
    /// Requeueable counts the CanRequeue flags rather than a status value, so it is not derived
    /// from the status counts below.
    /// </summary>
    public int Requeueable => Items.Count(item => item.CanRequeue);

    /// <summary>
    /// Each count runs over Items again on every read; an empty list gives zero everywhere and
    /// CanRequeueAny false.
    /// </summary>
    public int AlreadyQueued => Items.Count(item =>
        item.Status == WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued);

    public int MissingMetadata => Items.Count(item =>
        item.Status == WorkflowLedgerRequeueEligibilityStatus.MissingMetadata);

    public int QueueUnavailable => Items.Count(item =>
        item.Status == WorkflowLedgerRequeueEligibilityStatus.QueueUnavailable);

    public int TransitionRejected => Items.Count(item =>
        item.Status == WorkflowLedgerRequeueEligibilityStatus.TransitionRejected);

    public bool CanRequeueAny => Requeueable > 0;
}

/// <summary>
/// Item defaults to null when the caller leaves it out.
/// </summary>
public sealed record WorkflowLedgerRequeueItemResult(
    WorkflowLedgerRequeueStatus Status,
    string? ItemId,
    string ItemKey,
    string? QueueName,
    string Message,
    WorkflowItem? Item = null);
