/*
 * Declares the disposable workflow ledger: runs that are started and then finished, failed or
 * cancelled; items keyed by workflow name and item key that move between stages and states; and
 * the events and artifacts attached to each item. Items are worked under leases: claimed singly or
 * in batches, then completed, failed, released, retried or dead-lettered, one at a time or in
 * bulk. Reporting, retention, export and import sit on the same interface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteDB;

namespace Talletix.Data;

public interface IWorkflowLedgerRepository : IDisposable
{
    WorkflowRun StartRun(string workflowName, WorkflowRunOptions options = null);
    WorkflowRun GetRun(string runId);
    IReadOnlyList<WorkflowRun> ListRuns(
        string workflowName = null,
        string status = null,
        int skip = 0,
        int take = 100);
    WorkflowRunCompletionPolicy GetRunCompletionPolicy(string workflowName);
    void ReloadTransitionValidator(IWorkflowLedgerTransitionValidator transitionValidator);
    WorkflowRun FinishRun(string runId, string metadataJson = null);
    WorkflowRun FailRun(string runId, string error, string metadataJson = null);
    WorkflowRun CancelRun(string runId, string reason = null, string metadataJson = null);
    WorkflowItem UpsertItem(WorkflowItemUpsert input);
    WorkflowItem GetItem(string workflowName, string itemKey);
    WorkflowItem GetItemById(string itemId);
    IReadOnlyList<WorkflowItem> QueryItems(WorkflowItemQuery query);
    WorkflowItemPageResult QueryItemsPage(WorkflowItemPageQuery query);
    IReadOnlyList<WorkflowStageStateCount> CountStageStates(WorkflowStageStateCountQuery query);
    IReadOnlyList<WorkflowModuleProgressCount> CountModuleProgress(WorkflowModuleProgressQuery query);
    WorkflowRunReconciliation ReconcileRun(WorkflowRunReconciliationQuery query);
    /// <summary>
    /// Mirrors IWorkflowLedgerTransitionValidator.ValidateTransition but takes an item id instead
    /// of the item; it returns nothing, so callers get no boolean verdict.
    /// </summary>
    void ValidateItemTransition(string itemId, string toStage, string toState, string operation);
    WorkflowItem SetItemState(string itemId, WorkflowStateUpdate update);
    WorkflowEvent AppendEvent(string itemId, WorkflowEventAppend input);
    /// <summary>
    /// A lookup by item and idempotency key lets a caller check whether an event was already
    /// appended before appending again.
    /// </summary>
    WorkflowEvent GetEventByIdempotencyKey(string itemId, string idempotencyKey);
    IReadOnlyList<WorkflowEvent> GetEventsForItem(string itemId, int skip = 0, int take = 200);
    WorkflowArtifact AttachArtifact(string itemId, WorkflowArtifactAttach input);
    IReadOnlyList<WorkflowArtifact> GetArtifactsForItem(string itemId);
    WorkflowItem ClaimItem(string itemId, WorkflowClaimOptions options);
    IReadOnlyList<WorkflowItem> ClaimNext(WorkflowItemQuery query, WorkflowClaimOptions options);
    /// <summary>
    /// leaseOwner is optional here but required by ReleaseItem.
    /// </summary>
    WorkflowItem CompleteItem(string itemId, string leaseOwner = null, string metadataJson = null);
    WorkflowItem FailItem(string itemId, WorkflowFailureOptions options);
    WorkflowItem ReleaseItem(string itemId, string leaseOwner);
    WorkflowItem RetryItem(string itemId, DateTime? nextRetryAt = null);
    WorkflowItem DeadLetterItem(string itemId, string reason);
    WorkflowBulkMutationResult BulkRetryItems(WorkflowBulkMutationRequest request);
    WorkflowBulkMutationResult BulkCancelItems(WorkflowBulkMutationRequest request);
    WorkflowBulkMutationResult BulkDeadLetterItems(WorkflowBulkMutationRequest request);
    /// <summary>
    /// PreviewRetention and PruneRetention take the same options and return the same result type,
    /// so a prune can be previewed first with identical settings.
    /// </summary>
    WorkflowLedgerRetentionResult PreviewRetention(WorkflowLedgerRetentionOptions options);
    WorkflowLedgerRetentionResult PruneRetention(WorkflowLedgerRetentionOptions options);
    /// <summary>
    /// ImportHistory accepts the WorkflowLedgerExport this returns, so export and import round-trip
    /// through one type.
    /// </summary>
    WorkflowLedgerExport ExportHistory(WorkflowLedgerExportOptions options);
    WorkflowLedgerImportResult ImportHistory(WorkflowLedgerExport export);
    WorkflowLedgerOverview GetOverview(WorkflowLedgerOverviewQuery query);
    WorkflowTransitionGraph GetTransitionGraph(WorkflowTransitionGraphQuery query);
    WorkflowFlowLedgerEvidence GetFlowEvidence(WorkflowFlowEvidenceQuery query);
}
