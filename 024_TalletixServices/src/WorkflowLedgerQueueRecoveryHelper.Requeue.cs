using System.Text.Json.Nodes;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// The ledger consoles' "Requeue and Retry" recovery on top of the services' queue linkage: which
/// selected items can get queue work again, the texts the operator sees, and the requeue itself.
/// </summary>
public static partial class WorkflowLedgerQueueRecoveryHelper
{
    /// <summary>
    /// Checked in order: recorded queue metadata (a dead-lettered queue item needs no payload),
    /// an open queue, no live queue item for it, and a ledger schema that allows the retry.
    /// </summary>
    public static WorkflowLedgerRequeueEligibility BuildEligibility(
        IWorkflowLedgerRepository ledger, WorkflowItem item, IReadOnlyList<WorkflowEvent> events, IScriptQueueRepository? queue)
    {
        var linkage = WorkflowLedgerQueueRecoveryHelper.BuildLinkage(item, events, queue);
        var (status, reason, action) = (WorkflowLedgerRequeueEligibilityStatus.Ready,
            linkage.DeadLetterQueueItemExists
                ? $"Its dead-lettered queue item '{linkage.MatchingQueueItemId}' will be retried."
                : $"A new queue item will be enqueued on '{linkage.QueueName}' from the recorded payload.",
            "Requeue and retry.");
        if (linkage.QueueName.Length == 0 || (!linkage.DeadLetterQueueItemExists && linkage.PayloadJson.Length == 0))
            (status, reason, action) = (WorkflowLedgerRequeueEligibilityStatus.MissingMetadata,
                "No queue payload metadata was recorded for this item.", "Re-enqueue it from the workflow that produced it.");
        else if (queue is null)
            (status, reason, action) = (WorkflowLedgerRequeueEligibilityStatus.QueueUnavailable,
                "The workspace queue store is not open.", "Open the workspace and try again.");
        else if (linkage.PendingQueueItemExists)
            (status, reason, action) = (WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued,
                linkage.StatusText, "Wait for a worker to take it, or inspect it in the Queue Console.");
        else
        {
            try
            {
                ledger.ValidateItemTransition(item.Id, item.Stage, "retry_ready", "retry");
            }
            catch (WorkflowLedgerValidationException ex)
            {
                (status, reason, action) = (WorkflowLedgerRequeueEligibilityStatus.TransitionRejected,
                    ex.Message, "The workflow's schema does not allow retrying the item from its current state.");
            }
        }

        var statusText = status switch
        {
            WorkflowLedgerRequeueEligibilityStatus.Ready => "Ready to requeue",
            WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued => "Already queued",
            WorkflowLedgerRequeueEligibilityStatus.MissingMetadata => "Missing queue metadata",
            WorkflowLedgerRequeueEligibilityStatus.QueueUnavailable => "Queue unavailable",
            _ => "Retry rejected"
        };
        return new WorkflowLedgerRequeueEligibility(item, linkage, status, status == WorkflowLedgerRequeueEligibilityStatus.Ready, statusText, reason, action);
    }

    public static WorkflowLedgerRequeuePreview BuildRequeuePreview(
        IWorkflowLedgerRepository ledger, IScriptQueueRepository? queue, IEnumerable<WorkflowItem> items) =>
        new(items.Select(item => WorkflowLedgerQueueRecoveryHelper.BuildEligibility(ledger, item, ledger.GetEventsForItem(item.Id, 0, 200), queue)).ToList());

    public static string BuildLinkageDetailText(WorkflowLedgerQueueLinkage linkage) =>
        string.Join(Environment.NewLine, new[]
        {
            $"Queue: {(linkage.QueueName.Length == 0 ? "none recorded" : linkage.QueueName)}",
            $"Source: {linkage.SourceText}{(linkage.SourceEventText.Length == 0 ? "" : $" ({linkage.SourceEventText})")}",
            linkage.QueueItemId.Length == 0 ? null : $"Recorded queue item: {linkage.QueueItemId}",
            linkage.StatusText,
        }.Where(line => line is not null));

    /// <summary>E.g. "2 of 5 item(s) can be requeued; 1 already queued; 2 missing queue metadata."</summary>
    public static string BuildRequeuePreviewSummary(WorkflowLedgerRequeuePreview preview)
    {
        var parts = new List<string> { $"{preview.Requeueable} of {preview.Requested} item(s) can be requeued" };
        if (preview.AlreadyQueued > 0) parts.Add($"{preview.AlreadyQueued} already queued");
        if (preview.MissingMetadata > 0) parts.Add($"{preview.MissingMetadata} missing queue metadata");
        if (preview.QueueUnavailable > 0) parts.Add($"{preview.QueueUnavailable} without an open queue");
        if (preview.TransitionRejected > 0) parts.Add($"{preview.TransitionRejected} rejected by the workflow schema");
        return string.Join("; ", parts) + ".";
    }

    public static string BuildRequeueConfirmation(WorkflowLedgerRequeuePreview preview) =>
        $"Requeue {preview.Requeueable} workflow item(s) and mark them retry-ready?{Environment.NewLine}{Environment.NewLine}" +
        $"{WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreviewSummary(preview)}{Environment.NewLine}{Environment.NewLine}" +
        "Dead-lettered queue items are retried; missing queue work is enqueued again from the recorded payload.";

    /// <summary>
    /// Marking retry-ready only changes the ledger, so it is safe only when no selected item is
    /// queue-backed without live queue work (such an item would wait for work that never comes).
    /// </summary>
    public static bool CanMarkLedgerOnlyRetryReady(WorkflowLedgerRequeuePreview preview) =>
        preview.Items.Count > 0 && preview.Items.All(item => !IsOrphanedByLedgerOnlyRetry(item));

    public static string BuildUnsafeMarkRetryReadyDetail(WorkflowLedgerRequeuePreview preview)
    {
        var orphaned = preview.Items.Where(IsOrphanedByLedgerOnlyRetry).ToList();
        var queues = string.Join(", ", orphaned.Select(item => item.Linkage.QueueName).Distinct().Take(3));
        return $"{orphaned.Count} selected item(s) are handed to queue(s) {queues} but have no live queue work; " +
            "marking them retry-ready would leave them waiting. Use Requeue and Retry instead.";
    }

    public static string BuildRequeueActionToolTip(WorkflowLedgerRequeuePreview preview) =>
        preview.Requested == 0 ? "Select workflow items to requeue."
        : preview.CanRequeueAny ? $"Requeue {preview.Requeueable} of {preview.Requested} selected item(s) and mark them retry-ready."
        : "Nothing to requeue: " + WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreviewSummary(preview);

    public static string BuildMarkRetryReadyActionToolTip(WorkflowLedgerRequeuePreview preview) =>
        preview.Requested == 0 ? "Select workflow items to mark retry-ready."
        : WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(preview) ? "Mark the selected item(s) retry-ready in the ledger only; no queue work is created."
        : WorkflowLedgerQueueRecoveryHelper.BuildUnsafeMarkRetryReadyDetail(preview);

    /// <summary>
    /// For each eligible item the ledger goes back to retry_ready first, then its queue work is
    /// restored: the dead-lettered queue item retried, or the recorded payload enqueued in a
    /// workflow envelope. Ineligible items are reported with their eligibility status.
    /// </summary>
    public static WorkflowLedgerRequeueBatchResult RequeueAndMarkRetryReady(
        IWorkflowLedgerRepository ledger, IScriptQueueRepository? queue, IEnumerable<WorkflowItem> items)
    {
        var results = new List<WorkflowLedgerRequeueItemResult>();
        foreach (var eligibility in WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, queue, items).Items)
        {
            var (item, linkage) = (eligibility.Item, eligibility.Linkage);
            if (!eligibility.CanRequeue)
            {
                results.Add(new(eligibility.Status switch
                {
                    WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued => WorkflowLedgerRequeueStatus.AlreadyQueued,
                    WorkflowLedgerRequeueEligibilityStatus.MissingMetadata => WorkflowLedgerRequeueStatus.MissingMetadata,
                    WorkflowLedgerRequeueEligibilityStatus.QueueUnavailable => WorkflowLedgerRequeueStatus.QueueUnavailable,
                    _ => WorkflowLedgerRequeueStatus.TransitionRejected
                }, item.Id, item.ItemKey, linkage.QueueName, eligibility.ReasonText, item));
                continue;
            }

            try
            {
                var updated = ledger.RetryItem(item.Id, DateTime.UtcNow);
                if (linkage.DeadLetterQueueItemExists)
                    queue!.RetryDeadLetterItem(linkage.MatchingQueueItemId);
                else
                    queue!.Enqueue(linkage.QueueName, BuildEnvelope(linkage.PayloadJson, item), linkage.Priority, linkage.MaxRetries,
                        linkage.GroupKey.Length == 0 ? null! : linkage.GroupKey);
                results.Add(new(WorkflowLedgerRequeueStatus.Requeued, item.Id, item.ItemKey, linkage.QueueName,
                    $"Requeued on '{linkage.QueueName}'.", updated));
            }
            catch (Exception ex)
            {
                results.Add(new(WorkflowLedgerRequeueStatus.Failed, item.Id, item.ItemKey, linkage.QueueName, ex.Message, item));
            }
        }

        return new WorkflowLedgerRequeueBatchResult(results.Count, results);
    }

    public static string FormatRequeueResult(WorkflowLedgerRequeueBatchResult batch) =>
        $"Requeue and retry of {batch.Requested} workflow item(s): {batch.Requeued} requeued, {batch.AlreadyQueued} already queued, " +
        $"{batch.MissingMetadata} missing metadata, {batch.QueueUnavailable} queue unavailable, {batch.TransitionRejected} rejected, {batch.Failed} failed.";

    /// <summary>The counts, then the first three items that were not requeued with their reason.</summary>
    public static string FormatRequeueResultForOperator(WorkflowLedgerRequeueBatchResult batch)
    {
        var notRequeued = batch.Items.Where(item => item.Status != WorkflowLedgerRequeueStatus.Requeued).ToList();
        var text = $"Requeued {batch.Requeued} of {batch.Requested} item(s).";
        if (notRequeued.Count > 0)
            text += " Not requeued: " + string.Join(" ", notRequeued.Take(3).Select(item => $"{item.ItemKey}: {item.Message}"))
                + (notRequeued.Count > 3 ? $" ({notRequeued.Count - 3} more)" : "");
        return text;
    }

    private static bool IsOrphanedByLedgerOnlyRetry(WorkflowLedgerRequeueEligibility item) =>
        item.Linkage.QueueName.Length > 0 && !item.Linkage.PendingQueueItemExists;

    /// <summary>The queue item format workers read: the payload plus the workflow item it belongs to.</summary>
    private static string BuildEnvelope(string payloadJson, WorkflowItem item)
    {
        JsonNode? payload;
        try
        {
            payload = JsonNode.Parse(payloadJson);
        }
        catch (System.Text.Json.JsonException)
        {
            payload = JsonValue.Create(payloadJson);
        }

        return new JsonObject
        {
            ["payload"] = payload,
            ["workflow"] = new JsonObject { ["itemId"] = item.Id, ["workflowName"] = item.WorkflowName, ["itemKey"] = item.ItemKey, ["runId"] = item.RunId }
        }.ToJsonString();
    }
}
