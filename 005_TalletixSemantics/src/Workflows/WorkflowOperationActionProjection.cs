namespace Talletix.Semantics.Workflows;

/// <summary>
/// Bounded inputs for deriving action availability from existing operator/control-room views.
/// Counts are supplied by callers; this type never creates workspace resources or caller authorization.
/// </summary>
public static class WorkflowOperationActionProjectionLimits
{
    /// <summary>
    /// Counts are caller-supplied. These limits bound only the input and output sizes.
    /// </summary>
    public const int MaximumActions = 256;
    public const int MaximumQueueFacts = 1_000;
    public const int MaximumWorkerFacts = 1_000;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumTitleLength = 256;
    public const int MaximumDetailLength = 2_048;
}

public interface IWorkflowOperationActionProjector
{
    /// <summary>
    /// Options may be null, in which case the projector applies its own defaults.
    /// </summary>
    WorkflowOperationActionPlanProjection Project(
        WorkflowOperationActionProjectionInput input,
        WorkflowOperationActionProjectionOptions? options = null);
}
