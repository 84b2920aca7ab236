/*
 * Builds a list of recovery actions from the live state of the open workspace, then previews and
 * runs one of them by its id. GetPlan collects actions in a fixed order: consistency report
 * recommendations, operation modules with retry-ready items, queues with dead letters, worker
 * definitions whose queue has pending work but no running pool, and paused workers. Preview and
 * Execute keep no state between calls. Each finds its action in a freshly built full plan, and
 * Execute rebuilds the preview itself before dispatching on the action kind.
 */
using System.Security.Cryptography;
using System.Text;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Workflows;

namespace Talletix.Services;

/// <summary>
/// Offers recovery actions for the open workspace and its active workflow's latest run: the
/// queue/ledger consistency repairs, retrying dead-lettered queue rows, starting a pool whose queue
/// has work, resuming paused workers and requeueing an operation module's retry-ready items. Action
/// ids are stable for the same target, so a preview and an execute find the action again in a fresh
/// plan; the preview hash covers the items an execute would touch, so a stale preview is refused.
/// </summary>
public sealed class WorkflowRecoveryActionService(
    WorkspaceServiceManager workspaceServices,
    IQueueWorkerService workerService,
    QueueLedgerConsistencyService consistency,
    IWorkflowOperationsService? operations = null) : IWorkflowRecoveryActionService
{
    public const int SchemaVersion = 1;
    private const int DefaultLimit = 100;
    /// <summary>
    /// Caps a requested preview Limit, and dead-letter rows are fetched with one row past it.
    /// </summary>
    private const int MaxLimit = 10_000;
    /// <summary>
    /// Bounds both the queue scan and the ledger scan of every consistency request.
    /// </summary>
    private const int ConsistencyScanLimit = 5000;

    private readonly WorkspaceServiceManager _workspaceServices = workspaceServices;
    private readonly IQueueWorkerService _workers = workerService;
    private readonly QueueLedgerConsistencyService _consistency = consistency;

    public WorkflowRecoveryPlan GetPlan(WorkflowRecoveryPlanRequest? request = null)
    {
        // A missing request uses the default request, and a MaxActions of 0 or below still returns
        // one action.
        var maxActions = Math.Max(1, (request ?? new WorkflowRecoveryPlanRequest()).MaxActions);
        var workspace = _workspaceServices.CurrentWorkspace;
        var workflow = _workspaceServices.ActiveWorkflowName;
        var warnings = new List<string>();
        var actions = new List<WorkflowRecoveryAction>();
        if (workspace is null)
        {
            warnings.Add("No workspace is open.");
            return new WorkflowRecoveryPlan(SchemaVersion, DateTimeOffset.UtcNow, null, null, workflow, actions, warnings);
        }

        var queue = _workspaceServices.Queue;
        var ledger = _workspaceServices.WorkflowLedger;
        // The run id is the first run ListRuns gives with take 1. It is null when there is no
        // workflow, no ledger or no run, and the consistency report, the action ids and the
        // targets all use it.
        var runId = string.IsNullOrWhiteSpace(workflow) || ledger is null ? null : ledger.ListRuns(workflow, take: 1).FirstOrDefault()?.Id;
        if (queue is null || ledger is null)
            warnings.Add("The queue or the workflow ledger is not open; consistency repairs are unavailable.");
        else if (string.IsNullOrWhiteSpace(workflow))
            warnings.Add("No active workflow; consistency repairs are unavailable.");
        else
        {
            var report = _consistency.GetReport(ConsistencyRequest(workflow, runId));
            foreach (var recommended in report.RecommendedActions)
            {
                // Malformed queue rows are only offered for inspection. A disabled reason makes
                // the action disabled and not recommended, and with no effects its risk is none
                // and no confirmation is asked.
                var inspectOnly = recommended.ActionKind == QueueLedgerConsistencyActionKinds.InspectMalformedQueueItems;
                // The id joins kind, workflow and run id, as "kind:orders:run7"; with no run, the
                // id ends in a colon, as "kind:orders:".
                actions.Add(Action(recommended.ActionKind, $"{recommended.ActionKind}:{workflow}:{runId}", recommended.Title, recommended.Message,
                    inspectOnly ? "warning" : "error", workflow, null, runId, recommended.CandidateCount,
                    inspectOnly ? "Malformed rows need a person to read them; nothing is changed automatically." : null,
                    inspectOnly ? [] : [EffectOf(recommended.ActionKind)]));
            }
        }

        // The operations console requeues a module's retry-ready items through these actions.
        if (ledger is not null && operations is not null)
            foreach (var operation in operations.GetState(WorkflowOperationsStateOptions.Full).Operations)
                foreach (var module in operation.ModuleProgressRows.Where(module => module.RetryReadyCount > 0))
                    actions.Add(Action(WorkflowRecoveryActionKinds.RequeueLedgerRetryReady,
                        $"{WorkflowRecoveryActionKinds.RequeueLedgerRetryReady}:{operation.Id}:{module.ModuleName}:{operation.LedgerState.LatestRunId}",
                        $"Requeue retry-ready items of '{module.ModuleName}'", $"{module.RetryReadyCount} retry-ready item(s) of module '{module.ModuleName}'.",
                        "warning", operation.WorkflowName, null, operation.LedgerState.LatestRunId, module.RetryReadyCount, null,
                        ["Retry-ready items get their queue work back."])
                        with { OperationId = operation.Id, SourceModuleId = module.ModuleName, TargetSearchText = module.ModuleName, TargetState = "retry_ready" });

        if (queue is not null)
        {
            foreach (var name in queue.GetQueueNames())
            {
                // Preview makes the same call with 0 and MaxLimit + 1, so the count shown here
                // matches the requested count a preview reports.
                var dead = queue.GetDeadLetterItems(name, 0, MaxLimit + 1).Count();
                if (dead > 0)
                    actions.Add(Action(WorkflowRecoveryActionKinds.RetryQueueDeadLetter, $"{WorkflowRecoveryActionKinds.RetryQueueDeadLetter}:{name}",
                        $"Retry dead letters of '{name}'", $"{dead} row(s) of '{name}' ran out of retries.", "warning", workflow, name, null, dead, null,
                        ["Dead-lettered rows go back to pending."]));
            }

            var statuses = _workers.GetStatus();
            foreach (var definition in _workers.Definitions)
            {
                // A queue name the repository rejects with ArgumentException counts as zero
                // pending, so its definition offers no start action.
                var pending = SafeCount(queue, definition.Queue);
                // A pool counts as running when any status names the same queue, ignoring case.
                // The count of 1 gives the action a default limit of 1.
                if (pending > 0 && !statuses.Any(status => string.Equals(status.Queue, definition.Queue, StringComparison.OrdinalIgnoreCase)))
                    actions.Add(Action(WorkflowRecoveryActionKinds.StartWorkerPool, $"{WorkflowRecoveryActionKinds.StartWorkerPool}:{definition.Queue}",
                        $"Start the '{definition.Queue}' pool", $"{pending} item(s) wait in '{definition.Queue}' and no pool runs.", "info", workflow, definition.Queue, null, 1, null,
                        ["A worker pool starts on the queue."]));
            }
        }

        // Resume is offered whenever workers are paused, even when no queue is open.
        if (_workers.IsPaused)
            actions.Add(Action(WorkflowRecoveryActionKinds.ResumeWorkers, WorkflowRecoveryActionKinds.ResumeWorkers, "Resume workers",
                "Worker pools are paused.", "info", workflow, null, null, 1, null, ["Paused worker pools resume."]));

        // Take cuts from the end of the collection order, so with MaxActions 1 only the first
        // consistency action survives when one exists. Warnings are never cut.
        return new WorkflowRecoveryPlan(SchemaVersion, DateTimeOffset.UtcNow, workspace.Name, workspace.RootPath, workflow, actions.Take(maxActions).ToArray(), warnings);
    }

    public WorkflowRecoveryPreview Preview(WorkflowRecoveryPreviewRequest request)
    {
        var action = FindAction(request.ActionId);
        // The default limit is the action's count clamped to 1..100, so a dead-letter action for
        // 250 rows previews 100 unless asked otherwise. A Limit of 0 becomes 1, and 20,000 becomes
        // 10,000.
        var limit = Math.Clamp(request.Limit ?? action.DefaultLimit, 1, action.MaxLimit);
        var items = new List<WorkflowRecoveryPreviewItem>();
        // Kinds with no items, such as pool start and resume, report one requested change.
        var requested = 1;
        switch (action.Kind)
        {
            case QueueLedgerConsistencyActionKinds.ReleaseRunningBackedByPendingQueue:
            case QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems:
            case QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork:
            case QueueLedgerConsistencyActionKinds.InspectMalformedQueueItems:
                var candidates = Candidates(action);
                requested = candidates.Count;
                // An item is blocked when the action is disabled, which holds for every
                // malformed-row item. It is also blocked when missing queue work has no known
                // queue to recreate it in, and that case gets its own message.
                items.AddRange(candidates.Take(limit).Select(candidate => new WorkflowRecoveryPreviewItem(
                    candidate.LedgerItemId, candidate.ItemKey, candidate.QueueName ?? "",
                    action.Enabled && (action.Kind != QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork || candidate.QueueName is not null) ? "eligible" : "blocked",
                    candidate.QueueName is null && action.Kind == QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork ? "The item's queue is not known." : candidate.Message,
                    action.Kind, candidate.QueueItemId ?? "")));
                break;
            case WorkflowRecoveryActionKinds.RetryQueueDeadLetter:
                // TargetQueue is set from the queue name for every dead-letter action, so it is
                // not null here. Each row's ledger id is read from its JSON data when present.
                var dead = RequireQueue().GetDeadLetterItems(action.TargetQueue!, 0, MaxLimit + 1).ToList();
                requested = dead.Count;
                items.AddRange(dead.Take(limit).Select(row => new WorkflowRecoveryPreviewItem(
                    QueueLedgerConsistencyHelper.ExtractWorkflowItemId(row.Item.JsonData) ?? "", "", action.TargetQueue!, "eligible",
                    row.Item.LastError ?? "Dead-lettered.", "dead_letter", row.Id)));
                break;
            case WorkflowRecoveryActionKinds.RequeueLedgerRetryReady:
                var ledger = _workspaceServices.WorkflowLedger
                    ?? throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.WorkspaceUnavailable, "The workflow ledger is not open.");
                // The ledger pages the retry-ready items matching the module name as search text,
                // so FilteredCount can exceed the page: for example, 250 matches with Take 100.
                var page = ledger.QueryItemsPage(new WorkflowItemPageQuery
                {
                    WorkflowName = action.WorkflowName, RunId = action.TargetRunId, SearchText = action.TargetSearchText, RetryReady = true, Take = limit
                });
                requested = page.FilteredCount;
                // BuildRequeuePreview decides against the queue whether each item can be requeued,
                // and that decision becomes eligible or blocked.
                items.AddRange(WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, _workspaceServices.Queue, page.Items).Items.Select(item =>
                    new WorkflowRecoveryPreviewItem(item.Item.Id, item.Item.ItemKey, item.Linkage.QueueName, item.CanRequeue ? "eligible" : "blocked",
                        item.ReasonText, action.Kind, item.Linkage.MatchingQueueItemId)));
                break;
        }

        // An action that changes no items (starting a pool, resuming workers) affects itself once
        // when enabled; it skips nothing and lists nothing that could be cut short.
        var affected = items.Count == 0 ? (action.Enabled ? 1 : 0) : items.Count(item => item.Status == "eligible");
        // With three listed items of which two are eligible, affected is 2 and skipped is 1. With
        // no items and an enabled action, affected is 1 and skipped is 0.
        var skipped = items.Count(item => item.Status != "eligible");
        // A disabled action never executes, and neither does one whose items are all blocked.
        var canExecute = action.Enabled && affected > 0;
        // The hash covers the action id and, in list order, each item's ledger id, queue item id
        // and status. Messages are left out, so only a change in which items are listed, or how
        // they are judged, makes an earlier hash stale.
        var hash = Hash(action.ActionId, items);
        // The disabled reason falls back to "Nothing is eligible." only when nothing is affected.
        // The truncation warning appears when more items were requested than listed, such as 100
        // of 250.
        return new WorkflowRecoveryPreview(
            action.ActionId, action.Kind, canExecute ? "ready" : "blocked", canExecute, action.DisabledReason ?? (affected == 0 ? "Nothing is eligible." : null)!,
            hash, requested, affected, skipped, 0, skipped,
            action.TargetQueue!, action.TargetRunId!, action.TargetStage!, action.TargetState!, items,
            items.Count > 0 && requested > items.Count ? [$"Only the first {items.Count} of {requested} item(s) are included."] : [],
            $"{action.Title}: {affected} item(s) will be changed. Continue?");
    }

    public WorkflowRecoveryExecutionResult Execute(WorkflowRecoveryExecuteRequest request)
    {
        // Execute previews again with the same limit and acts on the current items, not on what
        // the caller saw. The hash comparison below ties the two together, and a null PreviewHash
        // skips it.
        var preview = Preview(new WorkflowRecoveryPreviewRequest(request.ActionId, request.Limit));
        if (request.PreviewHash is not null && !string.Equals(request.PreviewHash, preview.PreviewHash, StringComparison.Ordinal))
            throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.Conflict, "Recovery preview is stale. Request a fresh preview before executing.",
                new { request.ActionId, currentPreviewHash = preview.PreviewHash });
        // A blocked action returns an unsuccessful result rather than throwing.
        if (!preview.CanExecute)
            return Result(preview, false, preview.DisabledReason ?? "The action cannot run.", [], []);

        var eligible = preview.Items.Where(item => item.Status == "eligible").ToList();
        var results = new List<WorkflowRecoveryResultItem>();
        var errors = new List<string>();
        string message;
        switch (preview.Kind)
        {
            case QueueLedgerConsistencyActionKinds.ReleaseRunningBackedByPendingQueue:
            case QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems:
            case QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork:
                var ids = eligible.Select(item => item.LedgerItemId).ToHashSet(StringComparer.Ordinal);
                // Preview items carry only ids, so the full candidates are read again and kept
                // only for ledger ids that were eligible in the fresh preview.
                var candidates = Candidates(FindAction(preview.ActionId)).Where(candidate => ids.Contains(candidate.LedgerItemId)).ToList();
                // The two release kinds differ only in the event name passed to Release.
                var outcome = preview.Kind switch
                {
                    QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork => _consistency.RecreateMissingQueueWork(candidates),
                    QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems => _consistency.Release(candidates, QueueLedgerConsistencyService.ReleasedExpiredEvent),
                    _ => _consistency.Release(candidates, QueueLedgerConsistencyService.ReleasedPendingBackedEvent)
                };
                results.AddRange(outcome.Items.Select(item => new WorkflowRecoveryResultItem(item.LedgerItemId, item.ItemKey, item.QueueName,
                    item.Released ? "executed" : "failed", item.Message, preview.Kind, item.QueueItemId ?? "")));
                errors.AddRange(outcome.Errors);
                message = $"{outcome.Released} of {outcome.Requested} item(s) recovered.";
                break;
            case WorkflowRecoveryActionKinds.RetryQueueDeadLetter:
                var queue = RequireQueue();
                foreach (var item in eligible)
                {
                    queue.RetryDeadLetterItem(item.QueueItemId);
                    // SourceEvent here is the "dead_letter" value set in Preview.
                    results.Add(new(item.LedgerItemId, item.ItemKey, item.QueueName, "executed", "Moved back to pending.", item.SourceEvent, item.QueueItemId));
                }
                message = $"{results.Count} dead-lettered row(s) of '{preview.TargetQueue}' retried.";
                break;
            case WorkflowRecoveryActionKinds.RequeueLedgerRetryReady:
                // Preview has already thrown for this kind when the ledger is not open, so the
                // ledger is present here.
                var workflowLedger = _workspaceServices.WorkflowLedger!;
                var requeued = WorkflowLedgerQueueRecoveryHelper.RequeueAndMarkRetryReady(workflowLedger, _workspaceServices.Queue,
                    eligible.Select(item => workflowLedger.GetItemById(item.LedgerItemId)).ToList());
                results.AddRange(requeued.Items.Select(item => new WorkflowRecoveryResultItem(item.ItemId ?? "", item.ItemKey, item.QueueName ?? "",
                    item.Status == WorkflowLedgerRequeueStatus.Requeued ? "executed" : "failed", item.Message, preview.Kind, "")));
                // Any failed requeue adds an error, which makes the result unsuccessful.
                errors.AddRange(results.Where(item => item.Status == "failed").Select(item => $"{item.ItemKey}: {item.Message}"));
                message = WorkflowLedgerQueueRecoveryHelper.FormatRequeueResultForOperator(requeued);
                break;
            case WorkflowRecoveryActionKinds.StartWorkerPool:
                // Pool start and resume add no result items, so Result counts one executed change
                // when no errors were recorded.
                _workers.StartPool(preview.TargetQueue);
                message = $"Worker pool '{preview.TargetQueue}' started.";
                break;
            case WorkflowRecoveryActionKinds.ResumeWorkers:
                _workers.Resume();
                message = "Workers resumed.";
                break;
            default:
                // The inspect-malformed kind never gets here, because its action is always
                // disabled and returns at the CanExecute check above.
                throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.InvalidRequest, $"Action kind '{preview.Kind}' cannot be executed.");
        }

        return Result(preview, errors.Count == 0, message, results, errors);
    }

    private WorkflowRecoveryAction FindAction(string actionId)
    {
        // This is checked first because GetPlan with no workspace returns no actions, which would
        // otherwise be reported as an unknown action id.
        if (_workspaceServices.CurrentWorkspace is null)
            throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.WorkspaceUnavailable, "Workspace is not open.");
        // int.MaxValue keeps MaxActions from cutting the wanted action out of the plan, and ids
        // match with exact case.
        return GetPlan(new WorkflowRecoveryPlanRequest(int.MaxValue)).Actions.FirstOrDefault(action => string.Equals(action.ActionId, actionId, StringComparison.Ordinal))
            ?? throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.InvalidRequest, $"Recovery action '{actionId}' is not in the current plan.", new { actionId });
    }

    private IReadOnlyList<QueueLedgerRecoveryCandidate> Candidates(WorkflowRecoveryAction action)
    {
        var set = _consistency.GetRecoveryCandidates(ConsistencyRequest(action.WorkflowName, action.TargetRunId));
        // Malformed queue issues become candidates with empty ledger ids and keys so they can be
        // listed like the others. Any kind besides the three named ones takes this branch.
        return action.Kind switch
        {
            QueueLedgerConsistencyActionKinds.ReleaseRunningBackedByPendingQueue => set.RunningBackedByPendingQueue,
            QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems => set.ExpiredRunning,
            QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork => set.MissingQueueWork,
            _ => set.MalformedQueueItems.Select(issue => new QueueLedgerRecoveryCandidate(
                "", "", null, issue.QueueName, issue.QueueItemId, null, "", issue.State ?? "", issue.Message)).ToArray()
        };
    }

    private static QueueLedgerConsistencyRequest ConsistencyRequest(string? workflow, string? runId) => new()
    {
        WorkflowName = workflow,
        RunId = runId,
        QueueScanLimit = ConsistencyScanLimit,
        LedgerScanLimit = ConsistencyScanLimit
    };

    private IScriptQueueRepository RequireQueue() => _workspaceServices.Queue
        ?? throw new WorkflowRecoveryException(WorkflowRecoveryErrorKind.WorkspaceUnavailable, "The queue is not open.");

    private static int SafeCount(IScriptQueueRepository queue, string name)
    {
        try { return queue.Count(name); }
        catch (ArgumentException) { return 0; }
    }

    /// <summary>
    /// Both release kinds share the second text.
    /// </summary>
    private static string EffectOf(string kind) => kind switch
    {
        QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork => "A linked queue row is enqueued for each item.",
        _ => "Running ledger items are released to pending."
    };

    /// <summary>
    /// Enabled and Recommended both follow the absence of a disabled reason, and an action with
    /// effects is medium risk and asks for confirmation. A count of 0 still gives a default limit
    /// of 1, and a count of 250 gives 100.
    /// </summary>
    private static WorkflowRecoveryAction Action(string kind, string id, string title, string description, string severity, string? workflow,
        string? queue, string? runId, int count, string? disabledReason, IReadOnlyList<string> effects) => new(
        id, kind, title, description, severity, workflow, null, queue, runId, null, null, null, [],
        Recommended: disabledReason is null, Enabled: disabledReason is null, disabledReason,
        Risk: effects.Count == 0 ? "none" : "medium", effects, RequiresPreview: true, RequiresConfirmation: effects.Count > 0,
        DefaultLimit: Math.Clamp(count, 1, DefaultLimit), MaxLimit: MaxLimit, null, null, null);

    private static string Hash(string actionId, IEnumerable<WorkflowRecoveryPreviewItem> items)
    {
        var text = new StringBuilder(actionId);
        // Newline and '|' separators keep each item's fields apart from its neighbours in the
        // hashed text.
        foreach (var item in items) text.Append('\n').Append(item.LedgerItemId).Append('|').Append(item.QueueItemId).Append('|').Append(item.Status);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// The executed count is the number of executed result items, plus one for a successful action
    /// that produced none, such as starting a pool. The skipped and already-satisfied counts come
    /// from the preview.
    /// </summary>
    private static WorkflowRecoveryExecutionResult Result(WorkflowRecoveryPreview preview, bool success, string message,
        IReadOnlyList<WorkflowRecoveryResultItem> items, IReadOnlyList<string> errors) => new(
        success, preview.ActionId, preview.Kind, message, preview.RequestedCount,
        items.Count(item => item.Status == "executed") + (items.Count == 0 && success ? 1 : 0),
        preview.SkippedCount, items.Count(item => item.Status == "failed"), preview.AlreadySatisfiedCount,
        null!, preview.TargetQueue, preview.TargetRunId, preview.TargetStage, preview.TargetState, preview, items,
        preview.Warnings, errors, ["workflow-control", "queues", "ledger"]);
}
