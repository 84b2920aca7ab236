namespace Talletix.Semantics.Workflows;

/// <summary>
/// Distills bounded operational facts into an operator-decision model. This type intentionally does
/// not inspect a queue, ledger, or worker directly; callers supply immutable facts from a read model.
/// </summary>
public interface IWorkflowControlRoomProjector
{
    /// <summary>
    /// Pure projection over the input; this call performs no queue, ledger, or worker reads.
    /// </summary>
    WorkflowControlRoomProjection Project(WorkflowControlRoomProjectionInput input);
}
