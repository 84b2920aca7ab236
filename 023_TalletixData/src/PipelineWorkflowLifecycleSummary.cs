namespace Talletix.Data;

/// <summary>
/// Read-only lifecycle, policy, readiness, and queue visibility snapshot for a
/// pipeline-owned workflow run.
/// </summary>
public sealed record PipelineWorkflowLifecycleSummary(
    string Ownership,
    bool PipelineOwned,
    string WorkflowName,
    string WorkflowRunId,
    string State,
    string Outcome,
    bool Terminal,
    bool PolicyAvailable,
    bool Paused,
    int TotalItems,
    int ActiveItems,
    int SuccessfulItems,
    int FailedItems,
    int QueuedItems,
    int RunningItems,
    int RetryReadyItems,
    IReadOnlyList<WorkflowStageStateCount> StageStateCounts,
    string DependencyState,
    string Reason,
    DateTimeOffset UpdatedAt);
