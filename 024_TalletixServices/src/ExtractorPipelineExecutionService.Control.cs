/*
 * Previews and executes run-scoped control actions on a pipeline run's workflow: pause, resume,
 * cancel, retry and handoff reconciliation. PreviewControl gathers blockers, warnings and eligible
 * counts and hashes only the fields that decide the action. ExecuteControl rebuilds that preview
 * under _startSync and rejects the request when the hash differs. It then reserves an idempotency
 * record, dispatches to one action helper and overwrites the record with the receipt. Each helper
 * returns HandoffReconciliationResult counts that ExecuteControl folds into one status.
 * Reconciliation pages the operations store for handoff journals and for the run's start
 * reservation.
 */
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Run-scoped lifecycle control of a pipeline-owned workflow run: pause and resume downstream
/// claims, cancel the run, retry failed items and reconcile handoffs left unconfirmed. A preview
/// changes nothing; execute needs the preview's hash, confirm=true and an idempotency key.
/// </summary>
public sealed partial class ExtractorPipelineExecutionService
{
    /// <summary>
    /// Cancel selects items in these states, because none of them has finished yet.
    /// </summary>
    private static readonly string[] ActiveItemStates = ["pending", "queued", "retry_ready", "running"];
    /// <summary>
    /// Retry selects only these two states.
    /// </summary>
    private static readonly string[] RetryableItemStates = ["failed", "dead"];

    public PipelineExecutionControlPreview PreviewControl(PipelineExecutionControlPreviewRequest request)
    {
        var runId = RequirePipelineRunId(request.RunId);
        var action = NormalizeControlAction(request.Action);
        // MaxItems is clamped to 1..MaxTake (500): 0 becomes 1 and 10000 becomes 500.
        var maxItems = Math.Clamp(request.MaxItems, 1, MaxTake);
        var itemIds = NormalizeItemIds(request.ItemIds);
        var lifecycle = GetLifecycle(runId);
        var blockers = new List<string>();
        var warnings = new List<string>();
        // Blockers accumulate instead of throwing, so one preview reports every reason an execute
        // would be refused.
        if (!lifecycle.PipelineOwned)
            blockers.Add("Lifecycle control is available only for a pipeline-owned workflow run.");
        if (lifecycle.Terminal)
            blockers.Add($"Workflow run '{lifecycle.WorkflowRunId}' is already terminal ({lifecycle.State}).");

        int eligible;
        string[] mutations;
        switch (action)
        {
            case PipelineExecutionControlActions.Pause or PipelineExecutionControlActions.Resume:
                // Blocks a pause while already paused and a resume while not paused: with
                // Paused=true and action pause, true == true adds the blocker.
                if (lifecycle.Paused == (action == PipelineExecutionControlActions.Pause))
                    blockers.Add(lifecycle.Paused ? "Pipeline-owned workflow claims are already paused." : "Pipeline-owned workflow claims are not paused.");
                if (itemIds.Count > 0)
                    warnings.Add("itemIds are ignored: pause and resume apply to the whole run.");
                // Pause and resume count the run's queued and retry_ready items, and maxItems does
                // not limit this count.
                eligible = lifecycle.QueuedItems + lifecycle.RetryReadyItems;
                mutations = ["operations.upsert:pipeline-execution-actions"];
                break;
            case PipelineExecutionControlActions.Cancel:
                // A cancel with no active item is not blocked, because the run itself is still
                // cancelled.
                eligible = SelectRunItems(lifecycle, ActiveItemStates, itemIds, maxItems).Count;
                mutations = ["workflow-ledger.items.cancel:workflowRunId", "workflow-ledger.run.cancel:workflowRunId", "downstream.cancel:runId"];
                break;
            case PipelineExecutionControlActions.Retry:
                eligible = SelectRunItems(lifecycle, RetryableItemStates, itemIds, maxItems).Count;
                if (eligible == 0)
                    blockers.Add("No failed workflow item of this run can be retried.");
                mutations = ["workflow-ledger.item.retry:workflowRunId", "queue.enqueue:workflowRunId", "queue.dead-letter.retry:workflowRunId"];
                break;
            // Every action not matched above is handled as reconcile.
            default:
                var inspection = InspectHandoffReconciliation(runId, itemIds, maxItems);
                eligible = inspection.Eligible;
                if (inspection.Unresolved > 0)
                    warnings.Add($"{inspection.Unresolved} requested item(s) have no handoff journal in this run.");
                if (eligible == 0)
                    blockers.Add("No handoff of this run requires reconciliation.");
                mutations = ["workflow-ledger.upsert:workflowRunId", "queue.enqueue:workflowRunId", "operations.upsert:pipeline-execution-handoffs"];
                break;
        }

        // For item-scoped actions, requested is the number of named ids even when fewer are
        // eligible. Naming 3 ids for cancel with 2 of them active gives requested 3 and eligible
        // 2.
        var requested = itemIds.Count > 0 && action is not (PipelineExecutionControlActions.Pause or PipelineExecutionControlActions.Resume) ? itemIds.Count : eligible;
        var ready = blockers.Count == 0;
        // PreviewHash starts empty and is filled below. The prompt exists only when ready and
        // capitalises the action, so "cancel" reads "Cancel pipeline execution ...".
        var preview = new PipelineExecutionControlPreview(runId, action, string.Empty, ready, lifecycle, requested, eligible, mutations, blockers, warnings,
            ready ? $"{char.ToUpperInvariant(action[0])}{action[1..]} pipeline execution '{runId}' (workflow run '{lifecycle.WorkflowRunId}', {eligible} eligible item(s))?" : null);
        // Only what decides the action is hashed; the lifecycle's timestamp is left out so an
        // unchanged run previews to the same hash.
        return preview with
        {
            PreviewHash = Hash(JsonSerializer.Serialize(new
            {
                runId, action, ready, requested, eligible, maxItems, itemIds, blockers,
                lifecycle.State, lifecycle.Paused, lifecycle.TotalItems, lifecycle.ActiveItems, lifecycle.FailedItems
            }, JsonOptions))
        };
    }

    public PipelineExecutionControlResult ExecuteControl(PipelineExecutionControlRequest request)
    {
        // Confirmation is checked before any input is parsed or any store is touched.
        if (!request.Confirm)
            throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Pipeline execution control requires confirm=true.");
        var runId = RequirePipelineRunId(request.RunId);
        var action = NormalizeControlAction(request.Action);
        var previewHash = TrimToNull(request.PreviewHash)
            ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Pipeline execution control requires previewHash.");
        // The record key is built from a hash of the normalised idempotency key, under the
        // "control:" prefix.
        var recordKey = "control:" + Hash(NormalizeIdempotencyKey(request.IdempotencyKey));
        var itemIds = NormalizeItemIds(request.ItemIds);
        // bindingHash ties the idempotency key to the exact request. It covers the unclamped
        // MaxItems and the trimmed reason, so resending the same key with a different reason is a
        // conflict.
        var bindingHash = Hash(JsonSerializer.Serialize(new { runId, action, previewHash, itemIds, request.MaxItems, reason = TrimToNull(request.Reason) }, JsonOptions));
        // The lookup, preview check, reservation, action and receipt write run as one step under
        // _startSync, so two requests in this instance cannot reserve or act concurrently.
        lock (_startSync)
        {
            var operations = RequireOperations();
            if (operations.GetDocument("pipeline-execution-actions", recordKey) is { } stored)
            {
                // A repeated key returns the recorded receipt; a key reused for another request is a
                // conflict.
                using var json = JsonDocument.Parse(stored.DataJson);
                if (!string.Equals(GetString(json.RootElement, "bindingHash"), bindingHash, StringComparison.Ordinal))
                    throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Control idempotencyKey was already used with a different request.");
                // When the action throws after the reservation, the record keeps no result. A
                // replay of that key then ends in this Conflict.
                var receipt = GetElement(json.RootElement, "result") is { } result ? result.Deserialize<PipelineExecutionControlResult>(JsonOptions) : null;
                return (receipt ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Control action was reserved but recorded no result."))
                    with { Created = false, Reused = true };
            }

            // The preview is recomputed from the same inputs. Any change in the run's state,
            // counts or blockers produces a different hash and a StaleSource error.
            var preview = PreviewControl(new PipelineExecutionControlPreviewRequest(runId, action, itemIds, request.MaxItems));
            if (!string.Equals(preview.PreviewHash, previewHash, StringComparison.Ordinal))
                throw new PipelineExecutionException(PipelineExecutionErrorKind.StaleSource, "Pipeline execution control previewHash is stale.", new { current = preview.PreviewHash, requested = previewHash });
            // A blocked preview hashes consistently too, so Ready must be checked on its own after
            // the hash matches.
            if (!preview.Ready)
                throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Pipeline execution control preview is blocked.", new { preview.Blockers });
            // TryCreateDocument fails when the key already holds a record. The failure surfaces as
            // a conflict instead of running the action twice.
            if (!operations.TryCreateDocument("pipeline-execution-actions", recordKey, JsonSerializer.Serialize(new { bindingHash, runId, action, createdAt = DateTimeOffset.UtcNow }, JsonOptions)))
                throw new PipelineExecutionException(PipelineExecutionErrorKind.Conflict, "Control idempotency reservation already exists.");

            var lifecycle = preview.Lifecycle!;
            var reason = TrimToNull(request.Reason) ?? $"Pipeline execution control '{action}'.";
            // MaxItems is clamped here exactly as in the preview, so the action selects the same
            // bound the hash covered.
            var outcome = action switch
            {
                PipelineExecutionControlActions.Pause or PipelineExecutionControlActions.Resume => SetPaused(runId, action == PipelineExecutionControlActions.Pause, reason, preview.EligibleItems),
                PipelineExecutionControlActions.Cancel => CancelRun(runId, lifecycle, itemIds, Math.Clamp(request.MaxItems, 1, MaxTake), reason),
                PipelineExecutionControlActions.Retry => RetryItems(lifecycle, itemIds, Math.Clamp(request.MaxItems, 1, MaxTake)),
                _ => ReconcileHandoffs(runId, itemIds, Math.Clamp(request.MaxItems, 1, MaxTake))
            };
            // Failed=0 and Unresolved=0 gives completed. Failed=1 with Changed=2 gives partial.
            // Failed=2 with Changed=0 and Unchanged=0 gives failed.
            var status = outcome.Failed + outcome.Unresolved == 0 ? "completed" : outcome.Changed + outcome.Unchanged > 0 ? "partial" : "failed";
            // The receipt id is "ctl-" plus the first 16 hex digits of a new Guid. The lifecycle
            // is read again so the receipt shows the state after the action.
            var receiptNow = new PipelineExecutionControlResult("ctl-" + Guid.NewGuid().ToString("N")[..16], runId, action, true, false, status, preview.RequestedItems,
                outcome.Changed, outcome.Unchanged, outcome.Failed, outcome.Unresolved, outcome.Errors, GetStatus(runId).Lifecycle, DateTimeOffset.UtcNow);
            // Overwrites the reservation with the same bindingHash plus the result, which later
            // replays of the key return.
            operations.UpsertDocument("pipeline-execution-actions", recordKey, JsonSerializer.Serialize(new { bindingHash, runId, action, result = receiptNow }, JsonOptions));
            return receiptNow;
        }
    }

    private static string NormalizeControlAction(string? action)
    {
        // Trims and lowercases the action, so "  PAUSE " becomes "pause". Null, blank or unknown
        // actions throw InvalidRequest and list the accepted values.
        var normalized = TrimToNull(action)?.ToLowerInvariant();
        return normalized is not null && PipelineExecutionControlActions.All.Contains(normalized)
            ? normalized
            : throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, $"Control action must be one of: {string.Join(", ", PipelineExecutionControlActions.All)}.", new { action });
    }

    /// <summary>
    /// Trims each id, drops null and blank ids, and removes ordinal duplicates while keeping first
    /// occurrences: [" a", "a", "", null] becomes ["a"].
    /// </summary>
    private static IReadOnlyList<string> NormalizeItemIds(IReadOnlyList<string>? itemIds) =>
        (itemIds ?? []).Select(TrimToNull).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The run's ledger items in one of the given states, narrowed to itemIds when any are named,
    /// at most maxItems.
    /// </summary>
    private IReadOnlyList<WorkflowItem> SelectRunItems(PipelineWorkflowLifecycleSummary lifecycle, string[] states, IReadOnlyList<string> itemIds, int maxItems)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        // Without an open ledger or a workflow run id, nothing is selected.
        if (ledger is null || string.IsNullOrWhiteSpace(lifecycle.WorkflowRunId)) return [];
        // Each state reads one ledger page of up to MaxTake items. The itemIds filter and the
        // maxItems limit then apply across the states, in the order the states are given.
        return states
            .SelectMany(state => ledger.QueryItemsPage(new WorkflowItemPageQuery { WorkflowName = lifecycle.WorkflowName, RunId = lifecycle.WorkflowRunId, State = state, Take = MaxTake }).Items)
            .Where(item => itemIds.Count == 0 || itemIds.Contains(item.Id, StringComparer.Ordinal))
            .Take(maxItems)
            .ToArray();
    }

    /// <summary>
    /// Writes the run's pause flag to a per-run "control:&lt;runId&gt;:pause-state" document, and
    /// reports the preview's eligible count as changed.
    /// </summary>
    private HandoffReconciliationResult SetPaused(string runId, bool paused, string reason, int eligible)
    {
        // The downstream coordinator and the lifecycle read this document; claims in flight finish.
        RequireOperations().UpsertDocument("pipeline-execution-actions", "control:" + runId + ":pause-state",
            JsonSerializer.Serialize(new { runId, paused, reason, changedAt = DateTimeOffset.UtcNow }, JsonOptions));
        // Pause and resume record no unchanged, failed or unresolved items and no errors.
        return new HandoffReconciliationResult(eligible, 0, 0, 0, []);
    }

    private HandoffReconciliationResult CancelRun(string runId, PipelineWorkflowLifecycleSummary lifecycle, IReadOnlyList<string> itemIds, int maxItems, string reason)
    {
        var ledger = _workspaceServices.WorkflowLedger
            ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.UnsupportedState, "Workflow ledger repository is not open.");
        // Downstream coordinators working this run stop first, so no new claim starts meanwhile.
        foreach (var (actionId, cancellation) in _activeDownstreamActions)
        {
            // Each active downstream action is matched to the run through the runId in its
            // "downstream:<actionId>" document. Actions without a document are skipped.
            var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-actions", "downstream:" + actionId);
            using var json = document is null ? null : JsonDocument.Parse(document.DataJson);
            if (json is not null && GetString(json.RootElement, "runId") == runId) cancellation.Cancel();
        }

        // Items are selected only after the matching coordinators were told to stop.
        var items = SelectRunItems(lifecycle, ActiveItemStates, itemIds, maxItems);
        // An empty selection skips the bulk call and counts as zero successes and zero failures.
        var cancelled = items.Count == 0
            ? new WorkflowBulkMutationResult(0, 0, 0, 0, [], [])
            : ledger.BulkCancelItems(new WorkflowBulkMutationRequest { ItemIds = items.Select(item => item.Id).ToArray(), MaxItems = maxItems, Reason = reason });
        var errors = cancelled.Errors.Select(error => $"{error.ItemId}: {error.Error}").ToList();
        var runFailed = 0;
        // The run cancel is attempted even when some items failed to cancel. An
        // InvalidOperationException from it adds one failure and its message.
        try
        {
            ledger.CancelRun(lifecycle.WorkflowRunId, reason, CreateLifecycleTransitionMetadata(runId, "operator_cancel"));
        }
        catch (InvalidOperationException ex)
        {
            runFailed = 1;
            errors.Add(ex.Message);
        }

        // Unresolved counts named ids that were not selected: 5 named ids with 3 active gives 2.
        return new HandoffReconciliationResult(cancelled.Succeeded, 0, cancelled.Failed + runFailed, itemIds.Count > 0 ? itemIds.Count - items.Count : 0, errors);
    }

    /// <summary>
    /// Failed items go back to pending in the ledger, and their queue work is put back: a
    /// dead-lettered queue item is retried, a missing one re-enqueued from the linkage the handoff
    /// recorded. An item with no queue linkage is retried in the ledger but left unresolved.
    /// </summary>
    private HandoffReconciliationResult RetryItems(PipelineWorkflowLifecycleSummary lifecycle, IReadOnlyList<string> itemIds, int maxItems)
    {
        var ledger = _workspaceServices.WorkflowLedger
            ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.UnsupportedState, "Workflow ledger repository is not open.");
        var queue = _workspaceServices.Queue;
        var items = SelectRunItems(lifecycle, RetryableItemStates, itemIds, maxItems);
        // The ledger moves the selected items back for retry. Only the items it returns go on to
        // queue recovery below.
        var retried = ledger.BulkRetryItems(new WorkflowBulkMutationRequest { ItemIds = items.Select(item => item.Id).ToArray(), MaxItems = maxItems });
        var errors = retried.Errors.Select(error => $"{error.ItemId}: {error.Error}").ToList();
        // Named ids that were not selected start the unresolved count.
        int changed = 0, unchanged = 0, unresolved = itemIds.Count > 0 ? itemIds.Count - items.Count : 0;
        foreach (var item in retried.Items)
        {
            // The linkage is built from the first 200 ledger events of the item together with the
            // queue.
            var linkage = WorkflowLedgerQueueRecoveryHelper.BuildLinkage(item, ledger.GetEventsForItem(item.Id, 0, 200), queue);
            // A pending queue item already exists, so the queue is left as is and the item counts
            // as unchanged.
            if (linkage.PendingQueueItemExists) unchanged++;
            else if (linkage.DeadLetterQueueItemExists) { queue!.RetryDeadLetterItem(linkage.MatchingQueueItemId); changed++; }
            else if (linkage.CanRequeue) { queue!.Enqueue(linkage.QueueName, BuildQueueEnvelope(linkage.PayloadJson, item), linkage.Priority, linkage.MaxRetries, linkage.GroupKey); changed++; }
            else { unresolved++; errors.Add($"{item.Id}: {linkage.StatusText}"); }
        }

        // Failed holds only the ledger's bulk-retry failures. Queue outcomes land in changed,
        // unchanged or unresolved.
        return new HandoffReconciliationResult(changed, unchanged, retried.Failed, unresolved, errors);
    }

    /// <summary>
    /// The run's handoff journals that did not end completed or duplicate, or that still ask for
    /// reconciliation, narrowed to the ledger items named in itemIds.
    /// </summary>
    private List<PipelineHandoffJournal> SelectUnreconciledJournals(string runId, IReadOnlyList<string> itemIds, int maxItems)
    {
        var operations = RequireOperations();
        // A run "r1" matches the keys that start with "handoff:r1:".
        var prefix = "handoff:" + runId + ":";
        var journals = new List<PipelineHandoffJournal>();
        // Pages through the whole journal collection, MaxTake documents at a time ordered by
        // updatedAt, and filters by the run's key prefix.
        var total = operations.CountDocuments("pipeline-execution-handoffs");
        for (var skip = 0; skip < total; skip += MaxTake)
        {
            foreach (var document in operations.ListDocuments("pipeline-execution-handoffs", skip, MaxTake, "updatedAt", true).Where(document => document.Key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                var journal = JsonSerializer.Deserialize<PipelineHandoffJournal>(document.DataJson, JsonOptions);
                // Keeps a journal whose status is anything other than completed or duplicate, or
                // one that is still flagged for reconciliation.
                if (journal is not null && (journal.RequiresReconciliation || journal.Status is not ("completed" or "duplicate")))
                    journals.Add(journal);
            }
        }

        // A journal without LedgerItemId is compared as "" and so never matches a named id. The
        // filter and the maxItems limit apply only after the full scan.
        return journals.Where(journal => itemIds.Count == 0 || itemIds.Contains(journal.LedgerItemId ?? "", StringComparer.Ordinal)).Take(maxItems).ToList();
    }

    private HandoffReconciliationInspection InspectHandoffReconciliation(string runId, IReadOnlyList<string> itemIds, int maxItems)
    {
        var journals = SelectUnreconciledJournals(runId, itemIds, maxItems);
        // Counts the named ids that have at least one selected journal.
        var found = itemIds.Count(id => journals.Any(journal => journal.LedgerItemId == id));
        // With itemIds [a, b, c] and journals for a and c, Eligible is 2 and Unresolved is 1. With
        // no itemIds, Unresolved is 0.
        return new HandoffReconciliationInspection(itemIds.Count > 0 ? itemIds.Count : journals.Count, journals.Count, itemIds.Count - found);
    }

    /// <summary>
    /// Runs each unreconciled handoff again from its journal, which resumes at the recorded state
    /// instead of writing the queue or ledger twice. When nothing is left open, the stored result
    /// and run no longer ask for reconciliation.
    /// </summary>
    private HandoffReconciliationResult ReconcileHandoffs(string runId, IReadOnlyList<string> itemIds, int maxItems)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        var queue = _workspaceServices.Queue;
        if (ledger is null || queue is null)
            throw new PipelineExecutionException(PipelineExecutionErrorKind.UnsupportedState, "Workspace queue and workflow ledger must be open to reconcile handoffs.");
        // The start reservation holds the context needed to rebuild the live run. Without one,
        // reconciliation cannot proceed.
        var reservation = FindStartReservation(runId)
            ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.NotFound, $"Pipeline execution '{runId}' has no start reservation to reconcile from.");
        var context = reservation.Context;
        var status = GetStatus(runId);
        // Provenance comes from the run's status when present, and is otherwise built anew as a
        // pipeline-execution provenance for the run.
        var live = new LiveRun(runId, reservation.CertificationRunId ?? string.Empty, status.CertificationProvenance ?? ExtractorCertificationProvenance.PipelineExecution(runId, context.PipelineId!, context.Target?.DestinationStageId!),
            context.PipelineId!, context.ExtractorId, context.PreviewHash, context.Destination, context.Target!, status.StartedAt, context.WorkflowRun!);
        // Named ids with no journal are counted as unresolved before any journal is processed.
        int changed = 0, unchanged = 0, failed = 0, unresolved = InspectHandoffReconciliation(runId, itemIds, maxItems).Unresolved;
        var errors = new List<string>();
        foreach (var journal in SelectUnreconciledJournals(runId, itemIds, maxItems))
        {
            try
            {
                var workflowRun = ledger.GetRun(journal.WorkflowRunId) ?? throw new InvalidOperationException($"Workflow run '{journal.WorkflowRunId}' was not found.");
                // Clone detaches the element from the document, which is disposed at the end of
                // the iteration.
                using var payload = JsonDocument.Parse(journal.PayloadJson);
                var result = ExecuteHandoffItem(live, live.Target ?? throw new InvalidOperationException("The pipeline run has no queue target."), workflowRun,
                    journal.QueueName, journal.WorkflowStage, payload.RootElement.Clone(), journal.ItemKey, journal.SchedulingGroup, queue, ledger);
                // Enqueued or recovered counts as changed, and a duplicate counts as unchanged.
                // Any other outcome is unresolved when still flagged for reconciliation, and
                // failed otherwise.
                if (result.Summary.Status is "enqueued" or "recovered") changed++;
                else if (result.Duplicate > 0) unchanged++;
                else
                {
                    if (result.RequiresReconciliation) unresolved++; else failed++;
                    errors.Add($"{journal.ItemKey}: {result.Summary.Reason}");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonException)
            {
                failed++;
                errors.Add($"{journal.ItemKey}: {ex.Message}");
            }
        }

        // Flags are cleared only when this pass had no failure or unresolved item and a full
        // rescan of the run, without itemIds, finds no open journal.
        if (failed + unresolved == 0 && SelectUnreconciledJournals(runId, [], MaxTake).Count == 0)
        {
            foreach (var (collection, key) in new[] { ("pipeline-execution-results", runId + ":" + context.ExtractorId), ("pipeline-execution-runs", runId) })
            {
                // Only documents whose "handoff" value is a JSON object are edited. Their other
                // fields are written back unchanged.
                if (_workspaceServices.Operations?.GetDocument(collection, key) is { } document && System.Text.Json.Nodes.JsonNode.Parse(document.DataJson) is System.Text.Json.Nodes.JsonObject node && node["handoff"] is System.Text.Json.Nodes.JsonObject handoff)
                {
                    handoff["requiresReconciliation"] = false;
                    _workspaceServices.Operations.UpsertDocument(collection, key, node.ToJsonString(JsonOptions));
                }
            }
        }

        return new HandoffReconciliationResult(changed, unchanged, failed, unresolved, errors);
    }

    /// <summary>
    /// Pages through every start reservation and returns the first whose runId matches, resolved
    /// with its stored bindingHash, or "" when it has none.
    /// </summary>
    private PipelineStartReservation? FindStartReservation(string runId)
    {
        var operations = RequireOperations();
        var total = operations.CountDocuments("pipeline-execution-starts");
        for (var skip = 0; skip < total; skip += MaxTake)
        {
            foreach (var document in operations.ListDocuments("pipeline-execution-starts", skip, MaxTake, "updatedAt", false))
            {
                using var json = JsonDocument.Parse(document.DataJson);
                if (GetString(json.RootElement, "runId") == runId)
                    return ResolveExistingStartReservation(document.Key, GetString(json.RootElement, "bindingHash") ?? string.Empty);
            }
        }

        // No reservation matched the run.
        return null;
    }
}
