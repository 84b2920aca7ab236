namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapQueueState(
    string Pattern, string Name, bool Exists, int PendingCount, int CheckedOutCount, int CompletedCount, int DeadLetterCount);

public sealed record WorkflowMapWorkerState(
    string Pattern, string Queue, bool Exists, string? Script, int ActiveWorkers, int Remaining, int Failed, int ActiveRunOneCount)
{
    public int InFlightItems { get; init; }
    public string? RuntimeState { get; init; }
}

public sealed record WorkflowMapHandoffState(string From, string To, string? ViaQueue, string Description);

public sealed record WorkflowMapModuleGroupState(
    string Id,
    string Title,
    string Role,
    string Description,
    IReadOnlyList<string> WorkflowNames,
    IReadOnlyList<string> WorkflowNamePatterns,
    IReadOnlyList<string> ExcludeWorkflowNames,
    int MatchedWorkflowCount,
    IReadOnlyList<string> MatchedWorkflowNames,
    IReadOnlyList<string> SampleWorkflowNames,
    bool SampleTruncated);

/// <summary>Latest-run ledger facts of one workflow; Error is set when the ledger could not be read.</summary>
public sealed record WorkflowMapLedgerSummary(
    string WorkflowName,
    string? LatestRunId,
    string? LatestRunStatus,
    int TotalRuns,
    int TotalItems,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int AttentionCount,
    string? Error = null);

/// <summary>Where one operation sits in the workflow map: its system, pipeline and declared resources.</summary>
public sealed record WorkflowOperationMapContext(
    string SystemId,
    string SystemTitle,
    string PipelineId,
    string PipelineTitle,
    string WorkflowName,
    string LedgerWorkflowName,
    IReadOnlyList<WorkflowMapModuleGroupState> ModuleGroups,
    int MatchedWorkflowCount,
    IReadOnlyList<string> MatchedWorkflowNames,
    IReadOnlyList<string> SampleWorkflowNames,
    bool SampleTruncated,
    IReadOnlyList<WorkflowMapHandoffDefinition> Handoffs,
    IReadOnlyList<string> Queues,
    IReadOnlyList<string> Workers,
    IReadOnlyList<WorkflowMapIssue> Issues);
