namespace Talletix.Semantics.Workflows;

/// <summary>
/// Pure module/process interpretation for one operation. A Rampart "complete" job is only the
/// ONEmap "succeeded" state when the declared monitor predicate is true.
/// </summary>
public interface IWorkflowOperationModuleProgressProjector
{
    /// <summary>
    /// A Rampart "complete" job counts as succeeded only when the monitor predicate holds.
    /// </summary>
    WorkflowOperationModuleProgressPlanProjection Project(
        WorkflowOperationModuleProgressProjectionInput input);
}
