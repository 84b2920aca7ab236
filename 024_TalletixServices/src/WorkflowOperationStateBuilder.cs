/*
 * Assembles the console state of one workflow operation from live queue, worker pool and ledger
 * data. The public helpers read workflow names, queue names, worker definitions and statuses, so a
 * caller can fetch them once and hand them to Build for each operation. Build expands the
 * operation's expected queue and pool patterns against the known names, reads the workflow's
 * latest ledger run and runs the preflight checks. It then derives phases, attention groups,
 * status, recommendation, actions, handoffs and module progress from those pieces. Read failures
 * of the listed exception types become empty results or error text inside the state rather than
 * exceptions.
 */
using System.Text.RegularExpressions;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Processes;

namespace Talletix.Services;

/// <summary>
/// Builds one operation's console state from its manifest entry and the live queues, worker pools
/// and ledger: the expected queues and pools it matches, its workflow's latest run, the preflight
/// checks, a status with a recommendation, the ledger stages as phases, handoffs between mapped
/// stages, attention groups and the actions the console offers.
/// </summary>
internal sealed class WorkflowOperationStateBuilder(
    WorkspaceServiceManager workspaceServices,
    IQueueWorkerService workerService,
    WorkflowOperationPreflightBuilder preflightBuilder)
{
    /// <summary>
    /// retry_ready appears in both the problem and the waiting sets. BuildAttention drops it from
    /// the per-stage problem groups because retry-ready items get their own group.
    /// </summary>
    private static readonly string[] ProblemStates = ["failed", "dead_lettered", "retry_ready", "blocked", "error"];
    private static readonly string[] WaitingStates = ["pending", "queued", "retry_ready"];
    private static readonly string[] DoneStates = ["completed", "succeeded", "skipped"];

    private readonly WorkspaceServiceManager _workspaceServices = workspaceServices;
    private readonly IQueueWorkerService _workerService = workerService;
    private readonly WorkflowOperationPreflightBuilder _preflightBuilder = preflightBuilder;

    /// <summary>
    /// The set ignores case, so Build's Contains check treats "Ingest" and "ingest" as the same
    /// workflow. An IOException while listing yields an empty set.
    /// </summary>
    public static IReadOnlySet<string> GetWorkflowNames(Workspace workspace)
    {
        try { return workspace.GetWorkflowNames().ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch (IOException) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    public IReadOnlyList<string> GetQueueNames()
    {
        // With no queue service this returns an empty list. Blank names are dropped so they cannot
        // match an expected pattern.
        try { return _workspaceServices.Queue?.GetQueueNames().Where(name => !string.IsNullOrWhiteSpace(name)).ToList() ?? []; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { return []; }
    }

    /// <summary>Loaded pool definitions plus those the workflows declare for the given queues.</summary>
    public IReadOnlyList<WorkerPoolDefinition> GetWorkerDefinitions(IReadOnlyList<string> queueNames) =>
        _workerService.Definitions
            .Concat(_workerService.ResolveDefinitions(queueNames))
            .DistinctBy(definition => definition.Queue, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Queue counts are requested because Build and BuildWorkers read Remaining, EligibleRemaining
    /// and the held counts.
    /// </summary>
    public IReadOnlyList<WorkerPoolStatus> GetWorkerStatuses() => _workerService.GetStatus(includeQueueCounts: true);

    public WorkflowOperationState Build(
        Workspace workspace,
        WorkflowOperationsManifestLoadResult manifest,
        WorkflowOperationDefinition operation,
        IReadOnlySet<string> workflowNames,
        IReadOnlyList<string> queueNames,
        IReadOnlyList<WorkerPoolDefinition> workerDefinitions,
        IReadOnlyList<WorkerPoolStatus> workerStatuses,
        WorkflowMapState? mapState,
        bool includeModuleProgress)
    {
        // Queue states are built before the preflight checks because the checks take them as
        // input.
        var queues = BuildQueues(operation.ExpectedQueues, queueNames);
        var workers = BuildWorkers(operation.ExpectedWorkerPools, workerDefinitions, workerStatuses);
        var ledger = BuildLedger(operation.WorkflowName);
        // The preflight builder receives the already expanded queues, pools and ledger state.
        var checks = _preflightBuilder.Build(workspace, manifest, operation, workflowNames, queues, workers, ledger!);
        // Startable means a resolved entry script and no Error check. Warning-level checks do not
        // block a start.
        var canStart = operation.ResolvedEntryScriptPath is not null
            && checks.All(check => check.Status != WorkflowOperationCheckStatus.Error);
        // The map context is looked up by operation id and is null when there is no map state or
        // no entry for this operation.
        var mapContext = mapState?.OperationContexts.GetValueOrDefault(operation.Id);
        var phases = BuildPhases(ledger, queues, workers);
        var attention = BuildAttention(ledger, queues, workers, checks);
        // Status is computed after attention and canStart because DetermineStatus reads both.
        var status = DetermineStatus(operation, ledger, queues, workers, checks, attention, canStart);
        var actions = BuildActions(operation, queues, workers, ledger, canStart);

        // The workflow-name list puts the operation's own workflow first, then the map's matched
        // names, with duplicates removed ignoring case. Focus areas come only from phases with
        // problems, each carrying the actions whose TargetStage equals the phase id.
        return new WorkflowOperationState(
            operation.Id,
            operation.Title,
            operation.WorkflowName,
            workflowNames.Contains(operation.WorkflowName),
            status,
            Recommendation(status, operation, attention),
            operation.Description ?? "",
            $"{queues.Count} queue(s), {workers.Count} worker pool(s), {ledger?.TotalItems ?? 0} ledger item(s) in the latest run.",
            operation.Help?.InputsAndAssumptions ?? [],
            operation.EntryScript!,
            operation.ResolvedEntryScriptPath!,
            operation.LedgerRequired,
            operation.ExpectedQueues,
            operation.ExpectedWorkerPools,
            new[] { operation.WorkflowName }.Concat(mapContext?.MatchedWorkflowNames ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            operation.RelatedQueues,
            ledger?.StageStateCounts.Select(count => count.Stage).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [],
            BuildHandoffs(mapContext, ledger),
            operation.RelatedConsoles,
            operation.Tags,
            WorkflowOperationHelpState.FromDefinition(operation.Help),
            queues,
            workers,
            ledger!,
            checks,
            canStart,
            phases,
            actions,
            phases.Where(phase => phase.ProblemCount > 0)
                .Select(phase => new WorkflowOperationFocusAreaState(phase.Id, phase.Title, phase.NextAction, phase.Stages, phase.Queues,
                    phase.PendingCount, phase.RunningCount, phase.CompletedCount, phase.ProblemCount,
                    actions.Where(action => action.TargetStage == phase.Id).ToList()))
                .ToList(),
            attention,
            includeModuleProgress ? BuildModuleProgress(mapContext, ledger) : [],
            mapContext!);
    }

    /// <summary>
    /// Each expanded pattern gives one state. A name absent from the known list, or a missing queue
    /// service, yields a non-existent entry with zero counts.
    /// </summary>
    private IReadOnlyList<WorkflowOperationQueueState> BuildQueues(IReadOnlyList<string> patterns, IReadOnlyList<string> queueNames)
    {
        var repository = _workspaceServices.Queue;
        var states = new List<WorkflowOperationQueueState>();
        foreach (var (pattern, name, exists) in Expand(patterns, queueNames))
        {
            if (!exists || repository is null)
            {
                states.Add(new(pattern, name, false, 0, 0, 0, 0, new Dictionary<string, int>()));
                continue;
            }
            try
            {
                // Raw state keys are folded into four counters: exactly "Pending", any key
                // containing "checked", exactly "Completed", and any key starting with "dead". For
                // example, {Pending:3, CheckedOut:1, DeadLettered:2} gives 3, 1, 0, 2, and the raw
                // dictionary is kept as well.
                var counts = repository.CountByState(name);
                int Count(Func<string, bool> match) => counts.Where(pair => match(pair.Key)).Sum(pair => pair.Value);
                states.Add(new(pattern, name, true,
                    Count(key => key.Equals("Pending", StringComparison.OrdinalIgnoreCase)),
                    Count(key => key.Contains("checked", StringComparison.OrdinalIgnoreCase)),
                    Count(key => key.Equals("Completed", StringComparison.OrdinalIgnoreCase)),
                    Count(key => key.StartsWith("dead", StringComparison.OrdinalIgnoreCase)),
                    counts));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
            {
                // On a read failure the queue is still marked as existing, with zero counts and
                // the exception message attached.
                states.Add(new(pattern, name, true, 0, 0, 0, 0, new Dictionary<string, int>(), ex.Message));
            }
        }
        return states;
    }

    private IReadOnlyList<WorkflowOperationWorkerState> BuildWorkers(
        IReadOnlyList<string> patterns, IReadOnlyList<WorkerPoolDefinition> definitions, IReadOnlyList<WorkerPoolStatus> statuses)
    {
        // Known pool names are the union of defined and running pools, deduplicated ignoring case
        // and sorted, so pattern expansion sees every pool either source knows.
        var known = definitions.Select(definition => definition.Queue).Concat(statuses.Select(status => status.Queue))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        return Expand(patterns, known).Select(match =>
        {
            var definition = definitions.FirstOrDefault(item => string.Equals(item.Queue, match.Name, StringComparison.OrdinalIgnoreCase));
            var status = statuses.FirstOrDefault(item => string.Equals(item.Queue, match.Name, StringComparison.OrdinalIgnoreCase));
            // A pool with only a status is "dynamic". A defined pool is "global" when the worker
            // service lists it among its global definitions, and "workflow" otherwise.
            var scope = definition is null ? "dynamic"
                : _workerService.GlobalDefinitions.Contains(definition) ? "global" : "workflow";
            return new WorkflowOperationWorkerState(
                match.Pattern, match.Name, match.Exists,
                definition?.Script ?? status?.Script ?? "",
                definition?.Dequeue ?? status?.DequeueStrategy ?? "",
                status?.Concurrency ?? definition?.Concurrency ?? 0,
                status?.ActiveWorkers ?? 0, status?.Processed ?? 0, status?.Failed ?? 0, status?.Remaining ?? 0,
                status?.Paused ?? false, status?.ActiveRunOneCount ?? 0, scope)
            {
                InFlightItems = status?.InFlightItems ?? 0,
                EligibleRemaining = status?.EligibleRemaining ?? 0,
                HeldItemCount = status?.HeldItemCount ?? 0,
                HeldGroupCount = status?.HeldGroupCount ?? 0,
                NextEligibleAt = status?.NextEligibleAt,
                WaitingReason = status?.WaitingReason
            };
        }).ToList();
    }

    /// <summary>
    /// Returns null only when the workspace has no ledger service. Otherwise it describes the
    /// workflow's most recent run, taken as the first of ListRuns with take 1.
    /// </summary>
    private WorkflowOperationLedgerState? BuildLedger(string workflowName)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null) return null;
        try
        {
            var run = ledger.ListRuns(workflowName, take: 1).FirstOrDefault();
            // The overview is queried even when there is no run, with a null RunId, so totals are
            // still filled in.
            var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery { WorkflowName = workflowName, RunId = run?.Id, AttentionTake = 0 });
            var counts = run is null
                ? []
                : ledger.CountStageStates(new WorkflowStageStateCountQuery { WorkflowName = workflowName, RunId = run.Id })
                    .Select(count => new WorkflowOperationStageStateCount(count.Stage, count.State, count.Count, count.ProblemCount))
                    .ToList();
            // Stage counts and reconciliation need a run id, so a workflow with no runs gets empty
            // counts and no reconciliation.
            var reconciliation = run is null ? null : ledger.ReconcileRun(new WorkflowRunReconciliationQuery { RunId = run.Id });
            return new WorkflowOperationLedgerState(
                workflowName, run?.Id, run?.Status, run?.Source, run?.StartedAt,
                overview.TotalRuns, overview.TotalItems, overview.RetryReadyCount, overview.ActiveLeaseCount, overview.ExpiredLeaseCount, overview.AttentionCount,
                counts,
                reconciliation is null ? null : new WorkflowOperationReconciliationState(
                    reconciliation.FetchProcessedCount, reconciliation.FetchSkippedCount, reconciliation.FetchDeadCount,
                    reconciliation.FetchRetryReadyCount, reconciliation.FetchRunningCount, reconciliation.FetchLeasedCount,
                    reconciliation.ParseIndexQueuedCount, reconciliation.ParseIndexCompletedCount,
                    reconciliation.OutcomeSummary, reconciliation.OutcomeGroups));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            // A failure yields zeroed totals plus the message. BuildAttention turns this into an
            // "Ledger unreadable" group, and the ledger action is disabled with the message as its
            // reason.
            return new WorkflowOperationLedgerState(workflowName, null, null, null, null, 0, 0, 0, 0, 0, 0, [], null, ex.Message);
        }
    }

    /// <summary>One phase per ledger stage of the latest run, in first-seen order.</summary>
    private static IReadOnlyList<WorkflowOperationPhaseState> BuildPhases(
        WorkflowOperationLedgerState? ledger, IReadOnlyList<WorkflowOperationQueueState> queues, IReadOnlyList<WorkflowOperationWorkerState> workers)
    {
        // Stages are grouped ignoring case, so "Fetch" and "fetch" counts merge into one phase.
        if (ledger is null) return [];
        return ledger.StageStateCounts
            .GroupBy(count => count.Stage, StringComparer.OrdinalIgnoreCase)
            .Select(stage =>
            {
                int Sum(params string[] states) => stage.Where(count => WorkflowOperationStateRules.EqualsAny(count.State, states)).Sum(count => count.Count);
                // Pending includes retry_ready, because that state is in the waiting set.
                var pending = Sum(WaitingStates);
                var running = stage.Where(count => WorkflowOperationStateRules.IsRunningState(count.State)).Sum(count => count.Count);
                var completed = Sum(DoneStates);
                var problems = stage.Sum(count => count.ProblemCount);
                // Problems outrank running, which outranks pending. For example, a stage with 1
                // problem and 5 running items is "attention".
                var status = problems > 0 ? "attention" : running > 0 ? "running" : pending > 0 ? "pending" : "complete";
                var next = status switch
                {
                    "attention" => "Inspect the stage's problem items in the ledger.",
                    "running" => "Monitor the running items.",
                    "pending" => "Start or resume the workers that consume this stage.",
                    _ => "Nothing to do."
                };
                // Every phase lists all of the operation's queues and pools, not only those
                // feeding that stage.
                return new WorkflowOperationPhaseState(stage.Key, stage.Key, $"Ledger stage '{stage.Key}'.", [stage.Key],
                    queues.Select(queue => queue.Name).ToList(), workers.Select(worker => worker.Queue).ToList(),
                    status, pending, running, completed, Sum("failed"), Sum("retry_ready"), Sum("dead_lettered"), problems, next);
            })
            .ToList();
    }

    /// <summary>Each mapped handoff compares the items done upstream with those that reached the next stage.</summary>
    private static IReadOnlyList<WorkflowOperationHandoffState> BuildHandoffs(WorkflowOperationMapContext? context, WorkflowOperationLedgerState? ledger)
    {
        // Without a map context there are no handoffs. With no ledger every count is zero, so each
        // handoff reads "idle".
        if (context is null) return [];
        var counts = ledger?.StageStateCounts ?? [];
        int Sum(string stage, Func<WorkflowOperationStageStateCount, bool> match) =>
            counts.Where(count => string.Equals(count.Stage, stage, StringComparison.OrdinalIgnoreCase) && match(count)).Sum(count => count.Count);
        return context.Handoffs.Select(handoff =>
        {
            var fromTotal = Sum(handoff.From, _ => true);
            var fromCompleted = Sum(handoff.From, count => WorkflowOperationStateRules.EqualsAny(count.State, DoneStates));
            var fromProblems = counts.Where(count => string.Equals(count.Stage, handoff.From, StringComparison.OrdinalIgnoreCase)).Sum(count => count.ProblemCount);
            var toTotal = Sum(handoff.To, _ => true);
            var toProblems = counts.Where(count => string.Equals(count.Stage, handoff.To, StringComparison.OrdinalIgnoreCase)).Sum(count => count.ProblemCount);
            // The gap is the count of items completed upstream minus all items present downstream,
            // floored at zero. For example, 10 completed in "fetch" and 7 items in "parse" give a
            // gap of 3 and status "gap". With 12 downstream the gap is 0 and the status is
            // "flowing".
            var gap = Math.Max(0, fromCompleted - toTotal);
            return new WorkflowOperationHandoffState(handoff.From, handoff.To, handoff.Description,
                gap > 0 ? "gap" : toTotal > 0 ? "flowing" : "idle",
                fromTotal, fromCompleted, fromProblems, toTotal,
                Sum(handoff.To, count => WorkflowOperationStateRules.EqualsAny(count.State, WaitingStates)),
                Sum(handoff.To, count => WorkflowOperationStateRules.IsRunningState(count.State)),
                Sum(handoff.To, count => WorkflowOperationStateRules.EqualsAny(count.State, DoneStates)),
                toProblems, gap,
                gap > 0 ? $"{gap} item(s) finished '{handoff.From}' but have not reached '{handoff.To}'{(handoff.ViaQueue is null ? "" : $" via '{handoff.ViaQueue}'")}." : "None.");
        }).ToList();
    }

    private static IReadOnlyList<WorkflowOperationAttentionGroup> BuildAttention(
        WorkflowOperationLedgerState? ledger, IReadOnlyList<WorkflowOperationQueueState> queues,
        IReadOnlyList<WorkflowOperationWorkerState> workers, IReadOnlyList<WorkflowOperationPreflightCheck> checks)
    {
        // Groups are added as preflight errors, dead letters, worker failures and then ledger
        // groups. The final sort keeps this order within each severity rank.
        var groups = new List<WorkflowOperationAttentionGroup>();
        foreach (var check in checks.Where(check => check.Status == WorkflowOperationCheckStatus.Error))
            groups.Add(new("Error", check.Label, 1, check.Detail, check.SuggestedAction ?? "Fix the failing preflight check.", "operations", null!, null!));
        foreach (var queue in queues.Where(queue => queue.DeadLetterCount > 0))
            groups.Add(new("Error", "Dead-lettered queue items", queue.DeadLetterCount, $"Queue '{queue.Name}' holds {queue.DeadLetterCount} dead-lettered item(s).",
                "Inspect the dead letters and retry them once the cause is fixed.", "queue", queue.Name, null!, "dead-letter"));
        foreach (var worker in workers.Where(worker => worker.Failed > 0))
            groups.Add(new("Warning", "Worker failures", worker.Failed, $"Pool '{worker.Queue}' failed {worker.Failed} item(s).",
                "Read the failed tasks' logs before starting more work.", "queue", worker.Queue, null!, "attention"));
        // A readable ledger contributes lease, retry and stage groups, an unreadable one
        // contributes one error group, and a null ledger contributes none.
        if (ledger is { Error: null })
        {
            if (ledger.ExpiredLeaseCount > 0)
                groups.Add(new("Warning", "Expired ledger leases", ledger.ExpiredLeaseCount, $"{ledger.ExpiredLeaseCount} ledger item(s) hold an expired lease.",
                    "Release or retry the items whose worker is gone.", "ledger", null!, null!, "leased"));
            if (ledger.RetryReadyCount > 0)
                groups.Add(new("Warning", "Retry-ready ledger items", ledger.RetryReadyCount, $"{ledger.RetryReadyCount} ledger item(s) are ready to retry.",
                    "Requeue the retry-ready items.", "ledger", null!, null!, "retry-ready"));
            // retry_ready is excluded here because the retry-ready group above already reports
            // those items.
            foreach (var stage in ledger.StageStateCounts.Where(count => count.ProblemCount > 0 && WorkflowOperationStateRules.EqualsAny(count.State, ProblemStates) && count.State != "retry_ready"))
                groups.Add(new("Error", $"Problem items in '{stage.Stage}'", stage.ProblemCount, $"{stage.ProblemCount} item(s) are {stage.State} in stage '{stage.Stage}'.",
                    "Inspect the items in the ledger.", "ledger", null!, stage.Stage, "attention"));
        }
        else if (ledger?.Error is { } error)
        {
            groups.Add(new("Error", "Ledger unreadable", 1, error, "Reopen the workspace or repair workflow-ledger.db.", "ledger", null!, null!));
        }
        // OrderBy is stable, so groups with equal rank keep their insertion order and attention[0]
        // is the first group of the best-ranked severity.
        return groups.OrderBy(group => WorkflowOperationStateRules.AttentionSeverityRank(group.Severity)).ToList();
    }

    private static WorkflowOperationStatus DetermineStatus(
        WorkflowOperationDefinition operation, WorkflowOperationLedgerState? ledger, IReadOnlyList<WorkflowOperationQueueState> queues,
        IReadOnlyList<WorkflowOperationWorkerState> workers, IReadOnlyList<WorkflowOperationPreflightCheck> checks,
        IReadOnlyList<WorkflowOperationAttentionGroup> attention, bool canStart)
    {
        // Any in-flight item, active worker, run-one task or checked-out queue item means work is
        // happening. The status is then Paused when any expected pool is paused, and Running
        // otherwise.
        if (workers.Any(worker => worker.InFlightItems > 0 || worker.ActiveWorkers > 0 || worker.ActiveRunOneCount > 0) || queues.Any(queue => queue.CheckedOutCount > 0))
            return workers.Any(worker => worker.Paused) ? WorkflowOperationStatus.Paused : WorkflowOperationStatus.Running;
        // Only operations with an entry script can be Blocked. Inspect-only operations with
        // failing checks fall through, reaching NeedsAttention because each failing check also
        // becomes an attention group.
        if (operation.EntryScript is not null && checks.Any(check => check.Status == WorkflowOperationCheckStatus.Error))
            return WorkflowOperationStatus.Blocked;
        if (attention.Count > 0)
            return WorkflowOperationStatus.NeedsAttention;
        // Resumable means waiting work either in a queue's Pending count or in a ledger stage in a
        // waiting state.
        if (queues.Any(queue => queue.PendingCount > 0) || ledger?.StageStateCounts.Any(count => WorkflowOperationStateRules.EqualsAny(count.State, WaitingStates)) == true)
            return WorkflowOperationStatus.Resumable;
        // Complete requires the latest run status to be exactly "completed".
        if (ledger?.LatestRunStatus == "completed")
            return WorkflowOperationStatus.Complete;
        return canStart ? WorkflowOperationStatus.Ready : WorkflowOperationStatus.Unknown;
    }

    /// <summary>
    /// NeedsAttention is returned only when attention is non-empty, so attention[0] exists and
    /// holds the highest-ranked group's action.
    /// </summary>
    private static string Recommendation(WorkflowOperationStatus status, WorkflowOperationDefinition operation, IReadOnlyList<WorkflowOperationAttentionGroup> attention) => status switch
    {
        WorkflowOperationStatus.Running => "Work is in progress; monitor queues, workers and the ledger.",
        WorkflowOperationStatus.Paused => "Workers are paused; resume them when it is safe.",
        WorkflowOperationStatus.Blocked => "Fix the blocking preflight checks before starting.",
        WorkflowOperationStatus.NeedsAttention => attention[0].RecommendedAction,
        WorkflowOperationStatus.Resumable => "Work is waiting; start the worker pools to continue.",
        WorkflowOperationStatus.Complete => "The latest run is complete.",
        WorkflowOperationStatus.Ready => $"Start '{operation.Title}'.",
        _ => string.IsNullOrWhiteSpace(operation.EntryScript) ? "Inspect-only operation: use its runbook and consoles." : "Review the preflight checks."
    };

    private static IReadOnlyList<WorkflowOperationActionState> BuildActions(
        WorkflowOperationDefinition operation, IReadOnlyList<WorkflowOperationQueueState> queues,
        IReadOnlyList<WorkflowOperationWorkerState> workers, WorkflowOperationLedgerState? ledger, bool canStart)
    {
        // The start action always comes first and is enabled by canStart. Its last flag is set
        // only when the operation is startable and no expected queue has pending items.
        var actions = new List<WorkflowOperationActionState>
        {
            new("start", "Start operation", "start-operation", $"Run the entry script of '{operation.Title}'.", "operations", null!, null!, null!,
                canStart, canStart ? null : "The operation is not startable; see its preflight checks.", canStart && queues.All(queue => queue.PendingCount == 0))
        };
        // Existing pools with no active workers get a start action. Pending work comes from the
        // matching queue's count, or else from the pool's Remaining.
        foreach (var worker in workers.Where(worker => worker.Exists && worker.ActiveWorkers == 0))
        {
            var pending = queues.FirstOrDefault(queue => string.Equals(queue.Name, worker.Queue, StringComparison.OrdinalIgnoreCase))?.PendingCount ?? worker.Remaining;
            actions.Add(new($"resume:{worker.Queue}", $"Start pool '{worker.Queue}'", "resume-workers", $"Start the worker pool of '{worker.Queue}'.", "queue", worker.Queue, null!, null!,
                true, null, pending > 0));
        }
        foreach (var queue in queues.Where(queue => queue.Exists))
            actions.Add(new($"queue:{queue.Name}", $"Open queue '{queue.Name}'", "open-queue", $"Inspect the items of '{queue.Name}'.", "queue", queue.Name, null!, null!, true, null, queue.DeadLetterCount > 0));
        if (ledger is not null)
        {
            // The ledger action is disabled when the ledger read failed, with the error as the
            // reason.
            actions.Add(new("ledger", "Open ledger", "open-ledger", "Inspect the latest run's ledger items.", "ledger", null!, null!, null!, ledger.Error is null, ledger.Error, false));
            foreach (var stage in ledger.StageStateCounts.Where(count => count.State == "retry_ready" && count.Count > 0))
                actions.Add(new($"retry-ready:{stage.Stage}", $"Retry-ready items of '{stage.Stage}'", "retry-ready", $"{stage.Count} item(s) can be retried.", "ledger", null!, stage.Stage, stage.State, true, null, true));
        }
        // The script action appears only when the entry script path was resolved.
        if (operation.ResolvedEntryScriptPath is not null)
            actions.Add(new("script", "Open entry script", "open-script", operation.EntryScript!, "operations", null!, null!, null!, true, null, false));
        return actions;
    }

    private IReadOnlyList<WorkflowOperationModuleProgress> BuildModuleProgress(WorkflowOperationMapContext? context, WorkflowOperationLedgerState? ledger)
    {
        var repository = _workspaceServices.WorkflowLedger;
        // Module progress needs a map context, a latest run, a ledger service and at least one
        // sample workflow name. Otherwise it is empty.
        if (context is null || ledger?.LatestRunId is null || repository is null || context.SampleWorkflowNames.Count == 0) return [];
        try
        {
            var groups = context.ModuleGroups;
            // The sample workflow names from the map are the modules counted in the latest run.
            return repository.CountModuleProgress(new WorkflowModuleProgressQuery
            {
                WorkflowName = ledger.WorkflowName,
                RunId = ledger.LatestRunId,
                ModuleNames = context.SampleWorkflowNames
            }).Select(module =>
            {
                var latest = module.LatestItem;
                var problem = module.ProblemItems.FirstOrDefault();
                // Problems outrank running or leased items, then a module never attempted, then
                // any completion. For example, 4 attempted, 0 completed and 0 running gives
                // "pending".
                var status = module.ProblemCount > 0 ? "attention" : module.RunningCount + module.LeasedCount > 0 ? "running"
                    : module.AttemptedCount == 0 ? "not attempted" : module.CompletedCount > 0 ? "completed" : "pending";
                return new WorkflowOperationModuleProgress(
                    module.ModuleName,
                    string.Join(", ", groups.Where(group => group.MatchedWorkflowNames.Contains(module.ModuleName, StringComparer.OrdinalIgnoreCase)).Select(group => group.Title)),
                    context.PipelineTitle,
                    status,
                    module.AttemptedCount, module.CompletedCount, module.FetchCount, module.ParseIndexCount, module.ProblemCount,
                    module.RetryReadyCount, module.RunningCount, module.LeasedCount, module.DeadCount,
                    problem?.LastErrorType ?? "",
                    problem is null ? "" : $"{module.ProblemCount} problem item(s), e.g. '{problem.ItemKey}' {problem.Stage}/{problem.State}",
                    latest?.Stage ?? "", latest?.State ?? "", problem?.LastError ?? "",
                    module.RetryReadyCount > 0 ? "Requeue the retry-ready items." : module.ProblemCount > 0 ? "Inspect the problem items." : "");
            }).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // A ledger query failure here hides the module table instead of failing the whole
            // operation state.
            return [];
        }
    }

    /// <summary>
    /// Each distinct known name once, under the first pattern that matches it ('*' matches any run
    /// of characters, case-insensitively); a pattern matching nothing yields itself as missing.
    /// </summary>
    private static IEnumerable<(string Pattern, string Name, bool Exists)> Expand(IEnumerable<string> patterns, IReadOnlyList<string> knownNames)
    {
        // The set holds both emitted names and "missing:"-prefixed patterns, so a name or a
        // repeated unmatched pattern is yielded only once.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in patterns)
        {
            // The pattern is escaped, then each escaped '*' becomes ".*", anchored at both ends.
            // For example, "ingest-*" matches "Ingest-Docs" but not "pre-ingest-docs".
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var matches = knownNames.Where(name => regex.IsMatch(name)).Order(StringComparer.OrdinalIgnoreCase).ToList();
            if (matches.Count == 0 && emitted.Add("missing:" + pattern)) yield return (pattern, pattern, false);
            // emitted.Add filters as it records, so with patterns "ingest-*" then "*-docs",
            // "ingest-docs" is yielded only under "ingest-*".
            foreach (var match in matches.Where(emitted.Add)) yield return (pattern, match, true);
        }
    }
}
