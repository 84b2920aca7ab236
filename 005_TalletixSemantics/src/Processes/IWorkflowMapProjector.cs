namespace Talletix.Semantics.Processes;

/// <summary>
/// Projects ONEmap's machine-readable workflow map into immutable, presentation-neutral workflow state.
/// </summary>
public interface IWorkflowMapProjector
{
    /// <summary>
    /// The result is immutable, presentation-neutral workflow state for IProcessProjector.
    /// </summary>
    WorkflowMapState Project(WorkflowMapProjectionInput input);
}
