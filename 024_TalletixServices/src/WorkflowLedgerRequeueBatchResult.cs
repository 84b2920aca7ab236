/*
 * Summarizes a batch requeue by keeping the requested count and per-item results, and derives each
 * status tally from the items on demand.
 */
using Talletix.Data;

namespace Talletix.Services;

public sealed record WorkflowLedgerRequeueBatchResult(
    int Requested,
    IReadOnlyList<WorkflowLedgerRequeueItemResult> Items)
{
    /// <summary>
    /// Each tally scans Items again on every read, and nothing here makes the six tallies add up to
    /// Items.Count or to Requested.
    /// </summary>
    public int Requeued => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.Requeued);
    public int AlreadyQueued => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.AlreadyQueued);
    public int MissingMetadata => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.MissingMetadata);
    public int QueueUnavailable => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.QueueUnavailable);
    public int TransitionRejected => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.TransitionRejected);
    public int Failed => Items.Count(item => item.Status == WorkflowLedgerRequeueStatus.Failed);
}
