namespace Talletix.Semantics.Workflows;

/// <summary>
/// Groups ONEmap-derived attention into a short operator-facing explanation. This is intentionally a
/// pure semantic transformation so badges, drawers, and future surfaces share one interpretation.
/// </summary>
public interface IWorkflowOperationAttentionProjector
{
    /// <summary>
    /// Deterministic and free of side effects, so every surface gets the same grouping.
    /// </summary>
    WorkflowOperationAttentionPlanProjection Project(WorkflowOperationAttentionProjectionInput input);
}
