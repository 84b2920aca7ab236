/*
 * Builds a read-only snapshot of the workspace's active workflow for an operator console. Build
 * picks the operations whose workflow name matches the active one and merges their queue and
 * worker states by name. It also pulls recent failed script tasks, dead-letter samples and
 * captured-result summaries from the injected services. From all of that it derives a sorted,
 * de-duplicated hint list, and the overall status is computed from those hints, so hints must be
 * built before DetermineControlRoomStatus runs. Dead-letter and captured-result lookups that throw
 * are absorbed into empty samples or an "unavailable" summary instead of failing the whole build.
 */
using Talletix.Browser;
using Talletix.Data;
using Talletix.Scripting;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Talletix.Services;

/// <summary>
/// Keeps no state between calls besides the two services, so each Build call reads the current
/// queues, tasks and repositories again.
/// </summary>
internal sealed class WorkflowControlRoomStateBuilder
{
    /// <summary>
    /// Supplies the active workflow name and the optional Queue and CapturedResults repositories;
    /// when either repository is null, its section comes back empty or marked unavailable.
    /// </summary>
    private readonly WorkspaceServiceManager _workspaceServices;
    /// <summary>
    /// Source of script tasks; only failed ones that relate to the active workflow or its existing
    /// queues become failure groups.
    /// </summary>
    private readonly ScriptTaskManager _taskManager;

    public WorkflowControlRoomStateBuilder(
        WorkspaceServiceManager workspaceServices,
        ScriptTaskManager taskManager)
    {
        _workspaceServices = workspaceServices;
        _taskManager = taskManager;
    }

    /// <summary>
    /// Receives every known operation, not just the active ones; the filtering by active workflow
    /// happens here.
    /// </summary>
    public WorkflowControlRoomState Build(
        Workspace workspace,
        IReadOnlyList<WorkflowOperationState> operations)
    {
        // When TrimToNull yields null, nothing below runs and the caller gets the dedicated
        // no-active-workflow state with just the workspace name and root.
        var activeWorkflowName = WorkflowOperationStateRules.TrimToNull(_workspaceServices.ActiveWorkflowName);
        if (activeWorkflowName is null)
        {
            return WorkflowControlRoomState.NoActiveWorkflow(workspace.Name, workspace.RootPath);
        }

        // Names match case-insensitively. The first match, in the caller's order, becomes the
        // primary operation whose id is attached to the hints this builder raises itself.
        var activeOperations = operations
            .Where(operation => string.Equals(operation.WorkflowName, activeWorkflowName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var activeOperation = activeOperations.FirstOrDefault();
        // Picks the ledger whose latest run started most recently; runs with no start time sort
        // last through DateTime.MinValue, and ties go to the alphabetically first title. Example:
        // ledgers with runs started at 10:00 and 11:00 yield the 11:00 one.
        var latestLedger = activeOperations
            .Where(operation => operation.LedgerState is not null)
            .OrderByDescending(operation => operation.LedgerState!.LatestRunStartedAt ?? DateTime.MinValue)
            .ThenBy(operation => operation.Title, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()?
            .LedgerState;
        var queues = BuildControlRoomQueueSummaries(activeOperations);
        var workers = BuildControlRoomWorkerSummaries(activeOperations);
        // Only queues that exist contribute names, so a task is pulled into failures by its queue
        // name only when that queue exists; a workflow-name match still includes it regardless.
        var queueNames = queues
            .Where(queue => queue.Exists)
            .Select(queue => queue.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Failures and captured results must be computed before the hints, because the hint
        // builder turns their counts into Error and Warning entries.
        var failures = BuildControlRoomFailureGroups(activeWorkflowName, queueNames);
        var deadLetters = BuildControlRoomDeadLetterSamples(queues);
        var capturedResults = BuildControlRoomCapturedResults(activeWorkflowName, latestLedger?.LatestRunId);
        var hints = BuildControlRoomHints(activeWorkflowName, activeOperations, activeOperation?.Id, queues, workers, latestLedger, capturedResults, failures);
        var pendingCount = queues.Sum(queue => queue.PendingCount);
        var checkedOutCount = queues.Sum(queue => queue.CheckedOutCount);
        var deadLetterCount = queues.Sum(queue => queue.DeadLetterCount);
        // Counts both pool workers and run-one executions as active work for the headline figure.
        var activeWorkerItems = workers.Sum(worker => worker.ActiveWorkers + worker.ActiveRunOneCount);
        var inFlightWorkerItems = workers.Sum(worker => worker.InFlightItems);
        var failedWorkerCount = workers.Sum(worker => worker.Failed);
        // Without a ledger this is empty, so the running-stage and problem sums passed below come
        // out as zero.
        var stageCounts = latestLedger?.StageStateCounts ?? Array.Empty<WorkflowOperationStageStateCount>();
        var status = DetermineControlRoomStatus(
            hints,
            pendingCount,
            checkedOutCount,
            inFlightWorkerItems);

        // Positional arguments must follow the record's constructor order. The running-stage total
        // sums only the states that IsRunningState accepts, while the problem total sums
        // ProblemCount across every stage state.
        return new WorkflowControlRoomState(
            workspace.Name,
            workspace.RootPath,
            activeWorkflowName,
            status,
            activeOperations.Count,
            activeOperation?.Id,
            latestLedger?.LatestRunId,
            latestLedger?.LatestRunStatus,
            latestLedger?.LatestRunStartedAt,
            latestLedger?.TotalItems ?? 0,
            latestLedger?.RetryReadyCount ?? 0,
            latestLedger?.ActiveLeaseCount ?? 0,
            latestLedger?.ExpiredLeaseCount ?? 0,
            stageCounts.Where(count => WorkflowOperationStateRules.IsRunningState(count.State)).Sum(count => count.Count),
            stageCounts.Sum(count => count.ProblemCount),
            latestLedger?.AttentionCount ?? 0,
            queues.Count,
            pendingCount,
            checkedOutCount,
            deadLetterCount,
            activeWorkerItems,
            inFlightWorkerItems,
            failedWorkerCount,
            capturedResults,
            hints,
            queues,
            workers,
            stageCounts,
            deadLetters,
            failures)
        {
            // Falls back to empty outcome values when there is no ledger or when the ledger has no
            // reconciliation.
            OutcomeSummary = latestLedger?.Reconciliation?.OutcomeSummary ?? WorkflowRunOutcomeSummary.Empty,
            OutcomeGroups = latestLedger?.Reconciliation?.OutcomeGroups ?? Array.Empty<WorkflowRunOutcomeGroup>()
        };
    }

    /// <summary>
    /// Flattens every operation's queue states, tags each with its operation title, and merges them
    /// by queue name without regard to case. The result is ordered by dead letters, then pending
    /// plus checked-out backlog, then name. Hints that take the first matching queue depend on this
    /// order.
    /// </summary>
    private static IReadOnlyList<WorkflowControlRoomQueueSummary> BuildControlRoomQueueSummaries(
        IReadOnlyList<WorkflowOperationState> operations)
    {
        return operations
            .SelectMany(operation => operation.QueueStates
                .Select(queue => new { operation.Title, Queue = queue }))
            .GroupBy(item => item.Queue.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Keeps one state per name and prefers one that exists; the sort is stable, so
                // among equals the earliest operation's state wins. Counts are taken from that
                // state, not summed: two operations both reporting 5 pending on the same queue
                // give 5, not 10.
                var queue = group.Select(item => item.Queue).OrderByDescending(q => q.Exists).First();
                // Records every operation that references the queue, with case-only duplicates
                // removed and the titles sorted alphabetically.
                var titles = group
                    .Select(item => item.Title)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(title => title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new WorkflowControlRoomQueueSummary(
                    queue.Name,
                    queue.Pattern,
                    queue.Exists,
                    queue.PendingCount,
                    queue.CheckedOutCount,
                    queue.CompletedCount,
                    queue.DeadLetterCount,
                    queue.CountsByState,
                    queue.Error,
                    titles);
            })
            .OrderByDescending(queue => queue.DeadLetterCount)
            .ThenByDescending(queue => queue.PendingCount + queue.CheckedOutCount)
            .ThenBy(queue => queue.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Samples dead letters only from queues that exist and report a nonzero dead-letter count,
    /// visiting them in summary order, so queues with the most dead letters are sampled first.
    /// Without a queue repository, no samples are returned.
    /// </summary>
    private IReadOnlyList<WorkflowControlRoomDeadLetterSample> BuildControlRoomDeadLetterSamples(
        IReadOnlyList<WorkflowControlRoomQueueSummary> queues)
    {
        if (_workspaceServices.Queue is not { } repository)
        {
            return Array.Empty<WorkflowControlRoomDeadLetterSample>();
        }

        var samples = new List<WorkflowControlRoomDeadLetterSample>();
        foreach (var queue in queues.Where(queue => queue.Exists && queue.DeadLetterCount > 0))
        {
            try
            {
                // The sample id falls back to the dead-letter record's own id when the wrapped
                // item has none, and the label comes from the item's JSON data.
                samples.AddRange(repository.GetDeadLetterItems(queue.Name, 0, 3)
                    .Select(item => new WorkflowControlRoomDeadLetterSample(
                        queue.Name,
                        item.Item.Id ?? item.Id,
                        BuildQueueItemLabel(item.Item),
                        WorkflowOperationStateRules.TrimToNull(item.Item.LastError),
                        item.DeadLetteredAt)));
            }
            catch
            {
                // Queue summaries already show dead-letter counts; sampled text is best-effort.
            }

            // Stops visiting queues once twelve samples are collected. Because a whole batch is
            // added at once, the list can overshoot (11 plus 3 gives 14) until the final Take
            // trims it.
            if (samples.Count >= 12)
            {
                break;
            }
        }

        // The final order is newest dead-lettered first, so a sample from a lower-ranked queue can
        // appear ahead of samples from earlier ones.
        return samples
            .OrderByDescending(sample => sample.DeadLetteredAt)
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Merges worker states by the queue they serve, using the same keep-one-state rule as the
    /// queue summaries. InFlightItems is set through an initializer because the constructor does
    /// not take it.
    /// </summary>
    private static IReadOnlyList<WorkflowControlRoomWorkerSummary> BuildControlRoomWorkerSummaries(
        IReadOnlyList<WorkflowOperationState> operations)
    {
        // Ordered by failures, then in-flight items, then active workers plus run-one executions,
        // then remaining items, then queue name, so troubled pools come first.
        return operations
            .SelectMany(operation => operation.WorkerStates
                .Select(worker => new { operation.Title, Worker = worker }))
            .GroupBy(item => item.Worker.Queue, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Prefers an existing worker state, and the first operation's state wins among
                // equals; counts are not summed across operations.
                var worker = group.Select(item => item.Worker).OrderByDescending(w => w.Exists).First();
                var titles = group
                    .Select(item => item.Title)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(title => title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new WorkflowControlRoomWorkerSummary(
                    worker.Queue,
                    worker.Exists,
                    worker.Script,
                    worker.StatusText,
                    worker.Concurrency,
                    worker.ActiveWorkers,
                    worker.ActiveRunOneCount,
                    worker.Processed,
                    worker.Failed,
                    worker.Remaining,
                    worker.Paused,
                    titles)
                {
                    InFlightItems = worker.InFlightItems
                };
            })
            .OrderByDescending(worker => worker.Failed)
            .ThenByDescending(worker => worker.InFlightItems)
            .ThenByDescending(worker => worker.ActiveWorkers + worker.ActiveRunOneCount)
            .ThenByDescending(worker => worker.Remaining)
            .ThenBy(worker => worker.Queue, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns an unavailable summary with a reason when the repository is missing, when GetSummary
    /// returns null, or when anything throws, including the failed-sample query. In that last case
    /// the exception message becomes the reason.
    /// </summary>
    private WorkflowControlRoomCapturedResultsSummary BuildControlRoomCapturedResults(
        string activeWorkflowName,
        string? latestRunId)
    {
        if (_workspaceServices.CapturedResults is not { } repository)
        {
            return WorkflowControlRoomCapturedResultsSummary.Unavailable("Captured results are not available for this workspace.");
        }

        try
        {
            // The query is scoped to the active workflow and to the latest ledger run id, which is
            // null when no ledger was found.
            var summary = repository.GetSummary(new CapturedResultQuery
            {
                WorkflowName = activeWorkflowName,
                RunId = latestRunId
            });
            if (summary is null)
            {
                return WorkflowControlRoomCapturedResultsSummary.Unavailable("Captured results summary is unavailable.");
            }

            // The leading true marks the summary as available, and the trailing null leaves the
            // reason empty. Per-queue counts are capped at eight entries, while the other
            // breakdowns use the default of twelve.
            return new WorkflowControlRoomCapturedResultsSummary(
                true,
                summary.FilteredCount,
                summary.CompletedCount,
                summary.FailedCount,
                summary.CancelledCount,
                summary.PayloadTooLargeCount,
                ToControlRoomCounts(summary.CountsByStatus),
                ToControlRoomCounts(summary.CountsBySourceKind),
                ToControlRoomCounts(summary.CountsByQueue, take: 8),
                BuildCapturedResultFailedSamples(repository, activeWorkflowName, latestRunId),
                null);
        }
        catch (Exception ex)
        {
            return WorkflowControlRoomCapturedResultsSummary.Unavailable(ex.Message);
        }
    }

    /// <summary>
    /// Queries failed results for the same workflow and run with Take set to 5, and condenses each
    /// result's error JSON into short text.
    /// </summary>
    private static IReadOnlyList<WorkflowControlRoomCapturedResultSample> BuildCapturedResultFailedSamples(
        ICapturedResultRepository repository,
        string activeWorkflowName,
        string? latestRunId)
    {
        // Not guarded here; a repository exception propagates to the try/catch in
        // BuildControlRoomCapturedResults, which then reports the whole captured-results section
        // as unavailable.
        var samples = repository.Query(new CapturedResultQuery
        {
            WorkflowName = activeWorkflowName,
            RunId = latestRunId,
            Status = "failed",
            Take = 5
        }).Items;

        return samples
            .Select(result => new WorkflowControlRoomCapturedResultSample(
                result.ResultId,
                result.CreatedAt,
                result.Status,
                result.SourceKind,
                result.QueueName,
                result.TaskId,
                BuildCapturedResultErrorText(result.ErrorJson)))
            .ToList();
    }

    /// <summary>
    /// Takes the 100 most recent relevant failed tasks, using end time or start time when there is
    /// no end. They are grouped by queue, script and normalized first error line; blank queue or
    /// script values collapse to empty strings so they group with missing ones. The anonymous-type
    /// key compares these strings case-sensitively.
    /// </summary>
    private IReadOnlyList<WorkflowControlRoomFailureGroup> BuildControlRoomFailureGroups(
        string activeWorkflowName,
        IReadOnlySet<string> queueNames)
    {
        return _taskManager.GetTasks()
            .Where(task => task.Status == ScriptTaskStatus.Failed)
            .Where(task => IsControlRoomTaskRelevant(task, activeWorkflowName, queueNames))
            .OrderByDescending(task => task.EndTime ?? task.StartTime)
            .Take(100)
            .Select(task => new
            {
                QueueName = WorkflowOperationStateRules.TrimToNull(task.QueueName) ?? string.Empty,
                ScriptPath = WorkflowOperationStateRules.TrimToNull(task.ScriptPath) ?? string.Empty,
                Error = NormalizeFailureText(task.Error),
                Task = task
            })
            .GroupBy(item => new
            {
                item.QueueName,
                item.ScriptPath,
                item.Error
            })
            .Select(group =>
            {
                // The newest task in each group supplies the timestamp, queue, script, id and
                // name, while the count is the group's size.
                var latest = group.OrderByDescending(item => item.Task.EndTime ?? item.Task.StartTime).First().Task;
                // Groups are then ordered newest first, with larger groups first on equal times,
                // and capped at twelve, so failures[0] in the hint builder is the most recent
                // group.
                return new WorkflowControlRoomFailureGroup(
                    group.Count(),
                    latest.EndTime ?? latest.StartTime,
                    WorkflowOperationStateRules.TrimToNull(latest.QueueName),
                    WorkflowOperationStateRules.TrimToNull(latest.ScriptPath),
                    group.Key.Error,
                    latest.Id,
                    latest.Name);
            })
            .OrderByDescending(group => group.LastSeenAt)
            .ThenByDescending(group => group.Count)
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// A task counts when its workflow name equals the active one without regard to case, or when
    /// its non-blank queue name is in the set. The set was built with OrdinalIgnoreCase, so that
    /// lookup also ignores case.
    /// </summary>
    private static bool IsControlRoomTaskRelevant(
        ScriptTask task,
        string activeWorkflowName,
        IReadOnlySet<string> queueNames)
    {
        if (string.Equals(task.WorkflowName, activeWorkflowName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(task.QueueName) &&
            queueNames.Contains(task.QueueName))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every hint uses the same positional shape, as the attention-group mapping below shows:
    /// severity, title, detail, recommended action, target console, target queue, run id, target
    /// filter, script path, action kind, target stage, operation id. The hints are finally sorted,
    /// merged and capped at 25.
    /// </summary>
    private static IReadOnlyList<WorkflowControlRoomHint> BuildControlRoomHints(
        string activeWorkflowName,
        IReadOnlyList<WorkflowOperationState> activeOperations,
        string? primaryOperationId,
        IReadOnlyList<WorkflowControlRoomQueueSummary> queues,
        IReadOnlyList<WorkflowControlRoomWorkerSummary> workers,
        WorkflowOperationLedgerState? latestLedger,
        WorkflowControlRoomCapturedResultsSummary capturedResults,
        IReadOnlyList<WorkflowControlRoomFailureGroup> failures)
    {
        var hints = new List<WorkflowControlRoomHint>();
        // Raised when the active workflow name matches no operation. Most other hints then cannot
        // fire, because the queues, workers and ledger all come from operations.
        if (activeOperations.Count == 0)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Warning",
                "No operation describes the active workflow",
                $"Active workflow '{activeWorkflowName}' has no matching workflow operation in the manifest.",
                "The console cannot correlate queues, workers, runbook notes, and ledger stages without an operation definition.",
                "operations",
                null,
                null,
                null,
                null,
                "inspect",
                null,
                null));
        }

        foreach (var operation in activeOperations)
        {
            // An operation with no entry script can only be inspected, and the hint carries that
            // operation's own id and latest run.
            if (string.IsNullOrWhiteSpace(operation.EntryScript))
            {
                hints.Add(new WorkflowControlRoomHint(
                    "Info",
                    "Inspect-only operation",
                    $"Operation '{operation.Title}' does not define an entry script.",
                    "Use its runbook, queues, ledger stages, and actions as operator guidance; it is not directly startable.",
                    "operations",
                    null,
                    operation.LedgerState?.LatestRunId,
                    "inspect-only",
                    null,
                    "inspect",
                    null,
                    operation.Id));
            }

            // Attention groups from each operation are copied as they are. The action kind is
            // derived from the target console, so an unrecognized console falls back to "inspect".
            foreach (var group in operation.AttentionGroups)
            {
                hints.Add(new WorkflowControlRoomHint(
                    group.Severity,
                    group.Title,
                    group.Detail,
                    group.RecommendedAction,
                    group.TargetConsole,
                    group.TargetQueue,
                    operation.LedgerState?.LatestRunId,
                    group.TargetFilter,
                    operation.ResolvedEntryScriptPath,
                    SafeActionKindForTarget(group.TargetConsole),
                    group.TargetStage,
                    operation.Id));
            }
        }

        // Picks the first queue in summary order that has pending items and a paused worker pool
        // serving a queue of the same name, compared without regard to case.
        var pausedBacklogQueue = queues.FirstOrDefault(queue =>
            queue.PendingCount > 0 &&
            workers.Any(worker => worker.Paused && string.Equals(worker.Queue, queue.Name, StringComparison.OrdinalIgnoreCase)));
        if (pausedBacklogQueue is not null)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Warning",
                "Worker pool paused with backlog",
                $"Queue '{pausedBacklogQueue.Name}' has {pausedBacklogQueue.PendingCount} pending item(s), but its worker pool is paused.",
                "Open Queue Console and resume the worker pool only when external conditions are safe.",
                "queue",
                pausedBacklogQueue.Name,
                latestLedger?.LatestRunId,
                "pending",
                workers.FirstOrDefault(worker => string.Equals(worker.Queue, pausedBacklogQueue.Name, StringComparison.OrdinalIgnoreCase))?.ScriptPath,
                "open-queue",
                null,
                primaryOperationId));
        }

        if (latestLedger is not null)
        {
            // Counts ledger items in running-like stage states and takes the larger of that and
            // the active lease count, so either source can raise the hint. Example: 2 leases and 5
            // running stage items give 5. With no in-flight worker items, the hint escalates to a
            // Warning.
            var activeStageItemCount = latestLedger.StageStateCounts
                .Where(count => WorkflowOperationStateRules.EqualsAny(count.State, "running", "processing", "claimed", "leased"))
                .Sum(count => count.Count);
            var activeLedgerItemCount = Math.Max(latestLedger.ActiveLeaseCount, activeStageItemCount);
            if (activeLedgerItemCount > 0)
            {
                var activeWorkerItemCount = workers.Sum(worker => worker.InFlightItems);
                hints.Add(new WorkflowControlRoomHint(
                    activeWorkerItemCount == 0 ? "Warning" : "Info",
                    activeWorkerItemCount == 0 ? "Ledger work may be stuck" : "Ledger work is active",
                    $"{activeLedgerItemCount} ledger item(s) are running, claimed, or leased.",
                    activeWorkerItemCount == 0
                        ? "No in-flight worker item is visible for the active workflow; inspect leased/running ledger items before starting more work."
                        : "Worker items are in flight; monitor the leased/running items and only intervene if they stop making progress.",
                    "ledger",
                    null,
                    latestLedger.LatestRunId,
                    "leased",
                    null,
                    "open-ledger",
                    null,
                    primaryOperationId));
            }
        }

        // Uses the newest failure group for targeting, while the reported total sums the counts of
        // all (at most twelve) groups. A group with a queue opens the queue view; one without a
        // queue falls back to operations and inspect.
        if (failures.Count > 0)
        {
            var latest = failures[0];
            hints.Add(new WorkflowControlRoomHint(
                "Error",
                "Recent script or worker failures",
                $"{failures.Sum(failure => failure.Count)} failed task(s) match the active workflow queues or workflow context.",
                "Inspect the latest grouped failure before starting more worker throughput.",
                !string.IsNullOrWhiteSpace(latest.QueueName) ? "queue" : "operations",
                latest.QueueName,
                latestLedger?.LatestRunId,
                "attention",
                latest.ScriptPath,
                !string.IsNullOrWhiteSpace(latest.QueueName) ? "open-queue" : "inspect",
                null,
                primaryOperationId));
        }

        // Only raised for an available summary, so an unavailable summary's zero counts never
        // produce result hints.
        if (capturedResults.Available && capturedResults.FailedCount > 0)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Warning",
                "Captured failed results",
                $"{capturedResults.FailedCount} captured result(s) for this workflow/run are failed.",
                "Use captured result metadata alongside task logs and ledger state to decide whether this is retryable or a code issue.",
                "results",
                capturedResults.CountsByQueue.FirstOrDefault()?.Name,
                latestLedger?.LatestRunId,
                "failed",
                null,
                "inspect",
                null,
                primaryOperationId));
        }

        // Targets the queue with the most captured results, because the per-queue counts are
        // sorted by count in descending order.
        if (capturedResults.Available && capturedResults.TotalCount > 0)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Info",
                "Captured results available",
                $"{capturedResults.TotalCount} captured result(s) exist for this workflow/run.",
                "Use the Results section as execution evidence; remote clients can decide whether to export or persist them elsewhere.",
                "results",
                capturedResults.CountsByQueue.FirstOrDefault()?.Name,
                latestLedger?.LatestRunId,
                "results",
                null,
                "select-results",
                null,
                primaryOperationId));
        }

        // Uses the payload-too-large count from the same captured-results summary; no queue is
        // targeted.
        if (capturedResults.Available && capturedResults.PayloadTooLargeCount > 0)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Info",
                "Large captured payloads",
                $"{capturedResults.PayloadTooLargeCount} captured result(s) exceeded the inline payload limit.",
                "Payload metadata was preserved, but full payload inspection may require external artifact handling.",
                "results",
                null,
                latestLedger?.LatestRunId,
                "payload-too-large",
                null,
                "inspect",
                null,
                primaryOperationId));
        }

        // Fires when any queue has pending work and no worker is active. All() is true for an
        // empty worker list, so pending queues with no workers at all also trigger it.
        if (queues.Count > 0 &&
            queues.Sum(queue => queue.PendingCount) > 0 &&
            workers.All(worker => worker.ActiveWorkers == 0 && worker.ActiveRunOneCount == 0))
        {
            // Only a copied attention group can carry this title, since every other hint here uses
            // different literal titles; when one exists, this generic backlog hint is skipped.
            if (!hints.Any(hint => string.Equals(hint.Title, "Queued work with stopped workers", StringComparison.OrdinalIgnoreCase)))
            {
                // The first pending queue in summary order; its matching worker pool, if any,
                // supplies the script path.
                var queue = queues.FirstOrDefault(item => item.PendingCount > 0);
                hints.Add(new WorkflowControlRoomHint(
                    "Info",
                    "Backlog is waiting",
                    "The active workflow has pending queue work and no active worker throughput.",
                    "Open the queue view and start the relevant worker pool when external conditions are safe.",
                    "queue",
                    queue?.Name,
                    latestLedger?.LatestRunId,
                    "pending",
                    workers.FirstOrDefault(worker => string.Equals(worker.Queue, queue?.Name, StringComparison.OrdinalIgnoreCase))?.ScriptPath,
                    "open-queue",
                    null,
                    primaryOperationId));
            }
        }

        // The fallback ensures the list is never empty, so the console always shows at least one
        // hint.
        if (hints.Count == 0)
        {
            hints.Add(new WorkflowControlRoomHint(
                "Info",
                "No immediate operator action",
                "No dead letters, retry-ready ledger work, recent failures, or captured-result problems are visible for the active workflow.",
                "Monitor queues, workers, and ledger progress as the run continues.",
                null,
                null,
                latestLedger?.LatestRunId,
                null,
                null,
                "inspect",
                null,
                primaryOperationId));
        }

        // Sorts by severity rank and then by title; GroupBy keeps first-seen order, so the sort
        // survives the merge. Hints that share severity, title, queue, stage and filter (null
        // targets equal empty) collapse into one. Example: two operations raising the same
        // attention group on one queue become a single hint whose detail begins "2 operation
        // signal(s):".
        return hints
            .OrderBy(hint => WorkflowOperationStateRules.AttentionSeverityRank(hint.Severity))
            .ThenBy(hint => hint.Title, StringComparer.OrdinalIgnoreCase)
            .GroupBy(hint => new
            {
                hint.Severity,
                hint.Title,
                Queue = hint.TargetQueue ?? string.Empty,
                Stage = hint.TargetStage ?? string.Empty,
                Filter = hint.TargetFilter ?? string.Empty
            })
            .Select(group =>
            {
                var items = group.ToList();
                var first = items[0];
                // The merged hint keeps every other field of the first member, including its
                // operation id and run id.
                return first with
                {
                    Detail = items.Count == 1
                        ? first.Detail
                        : $"{items.Count} operation signal(s): {first.Detail}"
                };
            })
            .Take(25)
            .ToList();
    }

    /// <summary>
    /// Severity outranks the counts: any Error hint gives "Needs Attention", otherwise any Warning
    /// gives "Warning". Only then do in-flight or checked-out items give "Running", and pending
    /// items give "Waiting". Example: no Error or Warning hints and 3 checked-out items give
    /// "Running".
    /// </summary>
    private static string DetermineControlRoomStatus(
        IReadOnlyList<WorkflowControlRoomHint> hints,
        int pendingCount,
        int checkedOutCount,
        int inFlightWorkerItems)
    {
        if (hints.Any(hint => string.Equals(hint.Severity, "Error", StringComparison.OrdinalIgnoreCase)))
        {
            return "Needs Attention";
        }

        if (hints.Any(hint => string.Equals(hint.Severity, "Warning", StringComparison.OrdinalIgnoreCase)))
        {
            return "Warning";
        }

        if (inFlightWorkerItems > 0 || checkedOutCount > 0)
        {
            return "Running";
        }

        return pendingCount > 0 ? "Waiting" : "Idle";
    }

    /// <summary>
    /// Trims and lowercases the console name before matching it, so " Queue " maps to "open-queue";
    /// null and unknown names map to "inspect".
    /// </summary>
    private static string SafeActionKindForTarget(string? targetConsole)
        => targetConsole?.Trim().ToLowerInvariant() switch
        {
            "queue" => "open-queue",
            "ledger" => "open-ledger",
            "modules" => "select-modules",
            "results" => "select-results",
            _ => "inspect"
        };

    /// <summary>
    /// Orders by count in descending order and then by key, and keeps the first take entries,
    /// twelve unless the caller passes another value.
    /// </summary>
    private static IReadOnlyList<WorkflowControlRoomCount> ToControlRoomCounts(
        IReadOnlyDictionary<string, int> counts,
        int take = 12)
        => counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .Select(pair => new WorkflowControlRoomCount(pair.Key, pair.Value))
            .ToList();

    /// <summary>
    /// Reduces an error to its first non-blank line, trimmed and cut to 260 characters plus an
    /// ellipsis, so multi-line traces with the same headline fall into one failure group. Example:
    /// "Timeout\n at Worker.Run" becomes "Timeout". A null or all-blank error becomes "Unknown
    /// failure".
    /// </summary>
    private static string NormalizeFailureText(string? error)
    {
        var text = (error ?? "Unknown failure")
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
            .Select(line => line.Trim())
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))
            ?? "Unknown failure";

        return text.Length <= 260 ? text : text[..260] + "...";
    }

    /// <summary>
    /// Tries the listed keys in order and uses the first non-blank value, cut to 160 characters. If
    /// none is found, it uses the group key, then the item id, then a fixed placeholder. The JSON
    /// is parsed again for each key it tries.
    /// </summary>
    private static string BuildQueueItemLabel(QueueItem item)
    {
        foreach (var key in new[] { "title", "jobTitle", "linkText", "label", "url", "company", "name" })
        {
            var value = TryReadJsonString(item.JsonData, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Length <= 160 ? value : value[..160] + "...";
            }
        }

        if (!string.IsNullOrWhiteSpace(item.GroupKey))
        {
            return item.GroupKey;
        }

        return item.Id ?? "(queue item)";
    }

    /// <summary>
    /// For a JSON object, returns the first string-valued "message", "error" or "detail" property,
    /// matched by exact name. Invalid JSON, non-object roots and objects without such a property
    /// fall back to the raw text, cut to 260 characters. A found value that TrimToNull rejects
    /// returns null instead of falling back.
    /// </summary>
    private static string? BuildCapturedResultErrorText(string? errorJson)
    {
        if (string.IsNullOrWhiteSpace(errorJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(errorJson);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in new[] { "message", "error", "detail" })
                {
                    if (document.RootElement.TryGetProperty(property, out var value) &&
                        value.ValueKind == JsonValueKind.String)
                    {
                        return WorkflowOperationStateRules.TrimToNull(value.GetString());
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return errorJson.Length <= 260 ? errorJson : errorJson[..260] + "...";
    }

    /// <summary>
    /// Matches the property name without regard to case and stops at the first match, even when
    /// that value is unusable. Strings are trimmed, numbers and booleans are returned as their raw
    /// JSON text, and objects, arrays, null values and invalid JSON give null.
    /// </summary>
    private static string? TryReadJsonString(string? json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => WorkflowOperationStateRules.TrimToNull(property.Value.GetString()),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.Value.ToString(),
                    _ => null
                };
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
