using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Keeps a queue checkout and the workflow ledger item its envelope links to in step. A linked
/// queue item's data is {"payload": ..., "workflow": {"itemId", "workflowName", "itemKey",
/// "runId"}}; processing claims the ledger item under the lease owner "queue:&lt;checkoutId&gt;",
/// and a failed or cancelled checkout hands the claim back.
/// </summary>
public static class QueueLedgerConsistencyHelper
{
    private static readonly string[] ClaimableStates = ["pending", "queued", "retry_ready"];

    public static string LeaseOwnerFor(string checkoutId) => "queue:" + checkoutId;

    /// <summary>The linked ledger item id of a queue item's JSON data, or null when there is none.</summary>
    public static string? ExtractWorkflowItemId(string? jsonData)
    {
        if (string.IsNullOrWhiteSpace(jsonData)) return null;
        try
        {
            using var doc = JsonDocument.Parse(jsonData);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("workflow", out var workflow)
                && workflow.ValueKind == JsonValueKind.Object
                && workflow.TryGetProperty("itemId", out var itemId)
                && itemId.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(itemId.GetString())
                    ? itemId.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Claims the linked ledger item for this checkout. Items without an envelope pass unless
    /// rejectMissingEnvelope; a linked item needs an open ledger only when requireLedger, and is
    /// refused when it is missing or not in a claimable state.
    /// </summary>
    public static QueueLedgerPreparationResult PrepareLinkedWorkflowItemForQueueWork(
        IWorkflowLedgerRepository? ledger,
        string queueName,
        string checkoutId,
        string? jsonData,
        string source,
        string eventType,
        bool requireLedger,
        bool rejectMissingEnvelope)
    {
        var itemId = ExtractWorkflowItemId(jsonData);
        if (itemId is null)
        {
            return rejectMissingEnvelope
                ? QueueLedgerPreparationResult.Failed($"Queue '{queueName}' requires a workflow envelope, but item {checkoutId} has none.")
                : QueueLedgerPreparationResult.NoLinkedItem();
        }

        if (ledger is null)
        {
            return requireLedger
                ? QueueLedgerPreparationResult.Failed($"Queue item {checkoutId} links workflow item '{itemId}', but the workflow ledger is not open.")
                : QueueLedgerPreparationResult.NoLinkedItem();
        }

        try
        {
            var item = ledger.GetItemById(itemId);
            if (item is null)
                return QueueLedgerPreparationResult.Failed($"Linked workflow item '{itemId}' was not found in the ledger.");
            if (!ClaimableStates.Contains(item.State, StringComparer.Ordinal))
                return QueueLedgerPreparationResult.Failed($"Linked workflow item '{itemId}' is '{item.Stage}/{item.State}' and cannot be claimed.", item);

            var claimed = ledger.ClaimItem(item.Id, new WorkflowClaimOptions { LeaseOwner = LeaseOwnerFor(checkoutId) }) ?? item;
            ledger.AppendEvent(item.Id, new WorkflowEventAppend
            {
                EventType = eventType,
                RunId = claimed.RunId,
                Stage = claimed.Stage,
                State = claimed.State,
                Message = $"Queue '{queueName}' checkout {checkoutId} claimed the item ({source}).",
                IdempotencyKey = $"{eventType}:{checkoutId}"
            });
            return QueueLedgerPreparationResult.Prepared(item, claimed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            return QueueLedgerPreparationResult.Failed($"Linked workflow item '{itemId}' could not be claimed: {ex.Message}");
        }
    }

    /// <summary>
    /// After a failed or cancelled checkout, hands the ledger claim back: released to pending when
    /// the queue item went back to the queue, otherwise failed with the reason. Items the script
    /// already moved on (no longer running under this checkout's lease) are left alone. False
    /// when the ledger could not be updated.
    /// </summary>
    public static bool TryReconcileAbortedQueueWork(
        IWorkflowLedgerRepository? ledger,
        QueueLedgerPreparationResult preparation,
        string queueName,
        string checkoutId,
        string source,
        string? taskId,
        string reason,
        bool cancelled,
        bool queueAborted)
    {
        var prepared = preparation.PreparedItem;
        if (!preparation.MutatedLedger || prepared is null) return true;
        if (ledger is null) return false;

        try
        {
            var current = ledger.GetItemById(prepared.Id);
            var owner = LeaseOwnerFor(checkoutId);
            if (current is null || current.State != "running" || current.LeaseOwner != owner) return true;

            var updated = queueAborted
                ? ledger.ReleaseItem(current.Id, owner)
                : ledger.FailItem(current.Id, new WorkflowFailureOptions { Error = reason, ErrorType = cancelled ? "cancelled" : "queue_failed", LeaseOwner = owner });
            ledger.AppendEvent(current.Id, new WorkflowEventAppend
            {
                EventType = cancelled ? "queue_processing_cancelled" : "queue_processing_failed",
                RunId = updated.RunId,
                Stage = updated.Stage,
                State = updated.State,
                Message = $"Queue '{queueName}' checkout {checkoutId} ended ({source}{(taskId is null ? "" : ", task " + taskId)}).",
                Error = reason,
                IdempotencyKey = $"queue_processing_reconciled:{checkoutId}"
            });
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            return false;
        }
    }
}
