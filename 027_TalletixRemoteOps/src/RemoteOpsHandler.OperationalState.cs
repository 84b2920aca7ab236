/*
 * Answers remote operations requests about the open workspace and its workflows by reading
 * injected dashboard, workspace and workflow-operations services and copying their state into
 * RemoteOps result records. Dashboard calls forward to the snapshot service, with arguments read
 * from the optional JSON parameters. The control-room call checks and bounds its parameters and
 * fetches the control-room state once. It then passes that one state object through static
 * projection helpers, each building one section of the result. Workspace and workflow-list calls
 * read the current workspace on every call, so they reflect whatever workspace is open at that
 * moment.
 */
using Talletix.Data;
using Talletix.Services;
using System.Reactive;
using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// The workflow operations service arrives as a factory and is invoked on each control-room
/// request, not captured once at construction.
/// </summary>
public sealed class RemoteOpsOperationalStateHandler(
    IOperationalDashboardSnapshotService dashboard,
    IMcpWorkspaceServices workspaceServices,
    Func<IWorkflowOperationsService> workflowOperations)
{
    /// <summary>
    /// Stamped into every control-room result as its schema version.
    /// </summary>
    private const int SchemaVersion = 2;
    /// <summary>
    /// Default sample count for the control-room limits and for the failure summary's take count.
    /// </summary>
    private const int DefaultSampleLimit = 25;
    /// <summary>
    /// Upper bound passed to the parameter reader for every sample or take count in this class.
    /// </summary>
    private const int MaxSampleLimit = 100;

    /// <summary>
    /// Takes no parameters and returns the service's status object unchanged.
    /// </summary>
    public object GetDashboardStatus() => dashboard.GetAppWorkspaceStatus();

    /// <summary>
    /// forceReload defaults to false, so the snapshot service is asked to reload only when the
    /// caller sets it.
    /// </summary>
    public object GetDashboardSnapshot(JsonElement? parameters) => dashboard.GetSnapshot(
        RemoteOpsParameterReader.GetBoolParam(parameters, "forceReload", false));

    /// <summary>
    /// The take count falls back to 25 and is bounded by 100 through the reader.
    /// </summary>
    public object GetDashboardFailures(JsonElement? parameters) => dashboard.GetRecentFailureSummary(
        RemoteOpsParameterReader.GetTakeParam(parameters, DefaultSampleLimit, MaxSampleLimit));

    /// <summary>
    /// runId may be absent from the parameters; the take count here defaults to 50 rather than the
    /// shared default of 25.
    /// </summary>
    public object GetDashboardAttention(JsonElement? parameters) => dashboard.GetAttentionSummary(
        RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
        RemoteOpsParameterReader.GetTakeParam(parameters, 50, MaxSampleLimit));

    public RemoteOpsWorkflowControlRoomResult GetActiveWorkflowControlRoom(JsonElement? parameters)
    {
        // Lists the only parameter names this call accepts, and the reader checks for others
        // before any state is read.
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            "includeSamples",
            "maxHints",
            "maxFailures",
            "maxDeadLetters",
            "maxCapturedResults");

        // Samples are included unless the caller explicitly passes false.
        var includeSamples = RemoteOpsParameterReader.GetBoolParam(parameters, "includeSamples", true);
        // Each limit defaults to 25 and is bounded to 0..100; a value of 0 yields an empty array,
        // because Take(0) returns nothing.
        var maxHints = RemoteOpsParameterReader.GetIntParam(parameters, "maxHints", DefaultSampleLimit, minValue: 0, maxValue: MaxSampleLimit);
        var maxFailures = RemoteOpsParameterReader.GetIntParam(parameters, "maxFailures", DefaultSampleLimit, minValue: 0, maxValue: MaxSampleLimit);
        var maxDeadLetters = RemoteOpsParameterReader.GetIntParam(parameters, "maxDeadLetters", DefaultSampleLimit, minValue: 0, maxValue: MaxSampleLimit);
        var maxCapturedResults = RemoteOpsParameterReader.GetIntParam(parameters, "maxCapturedResults", DefaultSampleLimit, minValue: 0, maxValue: MaxSampleLimit);
        // The factory is invoked here, and the control-room option set is requested.
        var state = workflowOperations().GetState(WorkflowOperationsStateOptions.ControlRoom);
        if (!state.WorkspaceOpen)
        {
            // Uses the same error code and data shape as GetWorkflowsList for a closed workspace.
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false });
        }

        var controlRoom = state.ControlRoom;
        // Materialising the lazy iterator once makes the length check and the returned list come
        // from the same enumeration.
        var errors = GetControlRoomErrors(state, controlRoom).ToArray();
        // loadFailed can be true while errors is empty. For example, if captured results are
        // unavailable and carry no error text, no message is yielded, yet the third condition
        // still sets the flag.
        var loadFailed = errors.Length > 0
                         || controlRoom.Queues.Any(queue => !string.IsNullOrWhiteSpace(queue.Error))
                         || !controlRoom.CapturedResults.Available;
        // includeSamples gates only captured-result samples, failures and dead letters; hints are
        // limited by maxHints alone. With includeSamples false and maxHints 3, up to three hints
        // are still returned, while the three sample sections are empty.
        return new RemoteOpsWorkflowControlRoomResult(
            SchemaVersion,
            DateTimeOffset.UtcNow,
            new RemoteOpsWorkflowControlRoomWorkspace(state.WorkspaceOpen, state.WorkspaceName, state.WorkspacePath, state.ActiveWorkflowName),
            new RemoteOpsWorkflowControlRoomSnapshot(
                controlRoom.ActiveWorkflowName,
                controlRoom.Status,
                CreateControlRoomSummary(controlRoom),
                CreateControlRoomOperation(state, controlRoom),
                CreateControlRoomRun(controlRoom),
                CreateControlRoomQueues(controlRoom),
                CreateControlRoomWorkers(controlRoom),
                CreateControlRoomLedger(controlRoom),
                CreateOutcomeProjection(controlRoom.OutcomeSummary, controlRoom.OutcomeGroups),
                CreateControlRoomCapturedResults(controlRoom.CapturedResults, includeSamples ? maxCapturedResults : 0),
                controlRoom.Hints.Take(maxHints).Select(CreateControlRoomHint).ToArray(),
                includeSamples ? controlRoom.RecentFailures.Take(maxFailures).Select(CreateControlRoomFailure).ToArray() : [],
                includeSamples ? controlRoom.DeadLetterSamples.Take(maxDeadLetters).Select(CreateControlRoomDeadLetter).ToArray() : [],
                loadFailed,
                errors));
    }

    public RemoteOpsWorkspaceInfo GetWorkspaceInfo()
    {
        // Unlike GetWorkflowsList, a missing workspace is reported in the result instead of
        // thrown.
        var ws = workspaceServices.CurrentWorkspace;
        if (ws is null)
            return new RemoteOpsWorkspaceInfo(false, null, null, null, 0, false, false, false, false);
        var workflowCount = ws.GetWorkflowNames().Count;
        // The four trailing flags report only whether each workspace service is present, not its
        // health.
        return new RemoteOpsWorkspaceInfo(
            true, ws.Name, ws.RootPath, workspaceServices.ActiveWorkflowName,
            workflowCount,
            workspaceServices.Store is not null,
            workspaceServices.Queue is not null,
            workspaceServices.Search is not null,
            workspaceServices.WorkflowLedger is not null);
    }

    public RemoteOpsWorkflowListResult GetWorkflowsList()
    {
        var ws = workspaceServices.CurrentWorkspace;
        // Listing requires an open workspace and fails with the same -32004 error as the
        // control-room call.
        if (ws is null)
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false });
        var activeWorkflow = workspaceServices.ActiveWorkflowName;
        // The active flag compares names case-insensitively, so "Import" and "import" both match
        // an active workflow named "IMPORT".
        var workflows = ws.GetWorkflows().Select(workflow => new RemoteOpsWorkflowSummary(
            workflow.Name,
            workflow.Path,
            workflow.Enabled,
            string.Equals(workflow.Name, activeWorkflow, StringComparison.OrdinalIgnoreCase),
            workflow.HasEvents,
            workflow.HasWorkers,
            workflow.HasViews,
            workflow.HasTools,
            workflow.ScriptCount,
            workflow.GetSummary())).ToArray();
        // The reported count is the length of the projected array, so it always equals the number
        // of summaries returned.
        return new RemoteOpsWorkflowListResult(ws.Name, ws.RootPath, activeWorkflow, workflows.Length, workflows);
    }

    /// <summary>
    /// Yields messages in a fixed order: manifest issues of Error severity, then queues with error
    /// text, then the captured-results error. An issue with operation id "op1" and message "bad"
    /// becomes "op1: bad"; a blank id yields just "bad".
    /// </summary>
    private static IEnumerable<string> GetControlRoomErrors(WorkflowOperationsState state, WorkflowControlRoomState controlRoom)
    {
        foreach (var issue in state.Issues.Where(static issue => issue.Severity == WorkflowOperationsManifestIssueSeverity.Error))
        {
            yield return string.IsNullOrWhiteSpace(issue.OperationId)
                ? issue.Message
                : issue.OperationId + ": " + issue.Message;
        }

        foreach (var queue in controlRoom.Queues.Where(static queue => !string.IsNullOrWhiteSpace(queue.Error)))
        {
            yield return queue.Name + ": " + queue.Error;
        }

        // The captured-results error is reported only when results are unavailable and the text is
        // not blank, so an error string on available results is not listed here.
        if (!controlRoom.CapturedResults.Available && !string.IsNullOrWhiteSpace(controlRoom.CapturedResults.Error))
        {
            yield return controlRoom.CapturedResults.Error!;
        }
    }

    /// <summary>
    /// Flat counters and display texts copied straight from the control-room state, with no
    /// calculation.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomSummary CreateControlRoomSummary(WorkflowControlRoomState controlRoom) => new(
        controlRoom.OperationCount,
        controlRoom.QueueCount,
        controlRoom.PendingQueueItems,
        controlRoom.CheckedOutQueueItems,
        controlRoom.DeadLetterQueueItems,
        controlRoom.ActiveWorkerCount,
        controlRoom.InFlightWorkerItems,
        controlRoom.FailedWorkerCount,
        controlRoom.RetryReadyCount,
        controlRoom.ProblemLedgerItems,
        controlRoom.LedgerAttentionCount,
        controlRoom.SummaryText,
        controlRoom.RunText,
        controlRoom.ResultsText);

    private static RemoteOpsWorkflowControlRoomOperation? CreateControlRoomOperation(
        WorkflowOperationsState state,
        WorkflowControlRoomState controlRoom)
    {
        // Returns null when no operation is active, or when the active id matches no operation in
        // the state.
        if (string.IsNullOrWhiteSpace(controlRoom.ActiveOperationId))
            return null;
        // Matching is case-insensitive and takes the first operation with that id.
        var operation = state.Operations.FirstOrDefault(operation => string.Equals(operation.Id, controlRoom.ActiveOperationId, StringComparison.OrdinalIgnoreCase));
        if (operation is null)
            return null;
        return new RemoteOpsWorkflowControlRoomOperation(
            operation.Id,
            operation.Title,
            operation.StatusText,
            operation.CurrentRecommendation,
            operation.Description,
            operation.Summary,
            operation.EntryScript,
            operation.ResolvedEntryScriptPath,
            operation.CanStart,
            operation.ExpectedQueues,
            operation.ExpectedWorkerPools,
            operation.RelatedWorkflows,
            operation.RelatedQueues,
            operation.RelatedLedgerStages,
            operation.RelatedConsoles,
            operation.Tags);
    }

    /// <summary>
    /// Several ledger counters here are the same values repeated in the ledger section.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomRun CreateControlRoomRun(WorkflowControlRoomState controlRoom) => new(
        controlRoom.LatestRunId,
        controlRoom.LatestRunStatus,
        controlRoom.LatestRunStartedAt,
        controlRoom.TotalLedgerItems,
        controlRoom.RunningLedgerItems,
        controlRoom.RetryReadyCount,
        controlRoom.ActiveLeaseCount,
        controlRoom.ExpiredLeaseCount,
        controlRoom.ProblemLedgerItems,
        controlRoom.LedgerAttentionCount);

    /// <summary>
    /// Every queue is projected; unlike the sample lists, no limit applies.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomQueues CreateControlRoomQueues(WorkflowControlRoomState controlRoom) => new(
        controlRoom.QueueCount,
        controlRoom.PendingQueueItems,
        controlRoom.CheckedOutQueueItems,
        controlRoom.DeadLetterQueueItems,
        controlRoom.Queues.Select(queue => new RemoteOpsWorkflowControlRoomQueue(
            queue.Name,
            queue.Pattern,
            queue.Exists,
            queue.StatusText,
            queue.PendingCount,
            queue.CheckedOutCount,
            queue.CompletedCount,
            queue.DeadLetterCount,
            queue.CountsByState,
            queue.Error,
            queue.OperationTitles)).ToArray());

    /// <summary>
    /// The total is the length of the Workers list, while the other counters come from the state's
    /// precomputed totals.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomWorkers CreateControlRoomWorkers(WorkflowControlRoomState controlRoom) => new(
        controlRoom.Workers.Count,
        controlRoom.ActiveWorkerCount,
        controlRoom.InFlightWorkerItems,
        controlRoom.FailedWorkerCount,
        controlRoom.Workers.Select(worker => new RemoteOpsWorkflowControlRoomWorker(
            worker.Queue,
            worker.Exists,
            worker.ScriptPath,
            worker.Status,
            worker.Concurrency,
            worker.ActiveWorkers,
            worker.ActiveRunOneCount,
            worker.InFlightItems,
            worker.Processed,
            worker.Failed,
            worker.Remaining,
            worker.Paused,
            worker.OperationTitles)).ToArray());

    /// <summary>
    /// Each stage and state pair keeps its own count and problem count.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomLedger CreateControlRoomLedger(WorkflowControlRoomState controlRoom) => new(
        controlRoom.TotalLedgerItems,
        controlRoom.RunningLedgerItems,
        controlRoom.RetryReadyCount,
        controlRoom.ActiveLeaseCount,
        controlRoom.ExpiredLeaseCount,
        controlRoom.ProblemLedgerItems,
        controlRoom.LedgerAttentionCount,
        controlRoom.StageStateCounts.Select(count => new RemoteOpsLedgerStageStateCount(count.Stage, count.State, count.Count, count.ProblemCount)).ToArray());

    /// <summary>
    /// Internal rather than private, so other code in the assembly can produce the same outcome
    /// shape.
    /// </summary>
    internal static RemoteOpsWorkflowOutcomeProjection CreateOutcomeProjection(
        WorkflowRunOutcomeSummary summary,
        IReadOnlyList<WorkflowRunOutcomeGroup> groups) => new(
        summary.PendingCount,
        summary.InFlightCount,
        summary.SucceededCount,
        summary.SkippedCount,
        summary.RetryReadyCount,
        summary.FailedCount,
        summary.OtherCount,
        groups.Select(static group => new RemoteOpsWorkflowOutcomeGroup(
            group.Stage,
            group.State,
            group.Reason,
            group.Cohort,
            group.Count)).ToArray());

    /// <summary>
    /// The three count breakdowns are copied in full, and only the failed samples are limited by
    /// maxSamples. The error text is copied whatever the Available value.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomCapturedResults CreateControlRoomCapturedResults(
        WorkflowControlRoomCapturedResultsSummary capturedResults,
        int maxSamples) => new(
        capturedResults.Available,
        capturedResults.TotalCount,
        capturedResults.CompletedCount,
        capturedResults.FailedCount,
        capturedResults.CancelledCount,
        capturedResults.PayloadTooLargeCount,
        capturedResults.CountsByStatus.Select(CreateControlRoomCount).ToArray(),
        capturedResults.CountsBySourceKind.Select(CreateControlRoomCount).ToArray(),
        capturedResults.CountsByQueue.Select(CreateControlRoomCount).ToArray(),
        capturedResults.FailedSamples.Take(maxSamples).Select(sample => new RemoteOpsWorkflowControlRoomCapturedResultSample(
            sample.ResultId,
            sample.CreatedAt,
            sample.Status,
            sample.SourceKind,
            sample.QueueName,
            sample.TaskId,
            sample.Error)).ToArray(),
        capturedResults.Error);

    /// <summary>
    /// A one-to-one copy of the hint's severity, text and navigation targets.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomHint CreateControlRoomHint(WorkflowControlRoomHint hint) => new(
        hint.Severity,
        hint.Title,
        hint.Detail,
        hint.Reason,
        hint.TargetConsole,
        hint.TargetQueue,
        hint.TargetRunId,
        hint.TargetFilter,
        hint.TargetStage,
        hint.TargetOperationId,
        hint.RelatedScriptPath,
        hint.SafeActionKind);

    /// <summary>
    /// Failure groups keep their occurrence count and last-seen time.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomFailure CreateControlRoomFailure(WorkflowControlRoomFailureGroup failure) => new(
        failure.Count,
        failure.LastSeenAt,
        failure.QueueName,
        failure.ScriptPath,
        failure.Error,
        failure.TaskId,
        failure.TaskName);

    /// <summary>
    /// Copies the fields that identify a dead-lettered item and the reason it was dead-lettered.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomDeadLetter CreateControlRoomDeadLetter(WorkflowControlRoomDeadLetterSample deadLetter) => new(
        deadLetter.QueueName,
        deadLetter.ItemId,
        deadLetter.Label,
        deadLetter.Reason,
        deadLetter.DeadLetteredAt);

    /// <summary>
    /// Shared by all three captured-result breakdowns to turn a name and count pair into its result
    /// record.
    /// </summary>
    private static RemoteOpsWorkflowControlRoomCount CreateControlRoomCount(WorkflowControlRoomCount count) => new(count.Name, count.Count);
}
