/*
 * Immutable record gathering one pipeline's map: its workflow and ledger workflow with existence
 * flags, related lists and a ledger summary.
 */
namespace Talletix.Semantics.Processes;

public sealed record WorkflowMapPipelineState(
    string Id,
    string Title,
    string WorkflowName,
    bool WorkflowExists,
    string LedgerWorkflowName,
    bool LedgerWorkflowExists,
    IReadOnlyList<WorkflowMapOperationLinkState> Operations,
    IReadOnlyList<string> Stages,
    IReadOnlyList<WorkflowMapQueueState> Queues,
    IReadOnlyList<WorkflowMapWorkerState> Workers,
    IReadOnlyList<WorkflowMapModuleGroupState> ModuleGroups,
    IReadOnlyList<WorkflowMapHandoffState> Handoffs,
    WorkflowMapLedgerSummary LedgerSummary)
{
    /// <summary>
    /// Empty array when not set at initialization.
    /// </summary>
    public IReadOnlyList<string> DeclaredModuleGroupIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stays null unless assigned at initialization.
    /// </summary>
    public string? PipelineDefinitionId { get; init; }

    /// <summary>
    /// Empty array when not set at initialization.
    /// </summary>
    public IReadOnlyList<WorkflowMapHumanTaskState> HumanTasks { get; init; } = Array.Empty<WorkflowMapHumanTaskState>();
}
