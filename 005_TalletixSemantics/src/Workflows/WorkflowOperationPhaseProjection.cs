namespace Talletix.Semantics.Workflows;

/// <summary>Bounds for one ONEmap operation phase interpreted with live Rampart/Cobalt counts.</summary>
public static class WorkflowOperationPhaseProjectionLimits
{
    /// <summary>
    /// Phase input caps: 10_000 stage-state facts and 1_000 queue or worker facts.
    /// </summary>
    public const int MaximumPatterns = 256;
    public const int MaximumStageStateFacts = 10_000;
    public const int MaximumQueueFacts = 1_000;
    public const int MaximumWorkerFacts = 1_000;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumTitleLength = 256;
    public const int MaximumDetailLength = 1_024;
}

/// <summary>Browser-neutral, phase-scoped status. These are not ONEmap stage state names.</summary>
public static class WorkflowOperationPhaseStatuses
{
    public const string Incomplete = "Incomplete";
    public const string NeedsAttention = "Needs Attention";
    public const string Running = "Running";
    public const string Resumable = "Resumable";
    public const string Complete = "Complete";
    public const string NoCurrentWork = "No Current Work";
}

/// <summary>
/// Overlays operational work facts on a workflow/operation/stage-scoped stage set of the immutable
/// ONEmap bundle. One operation may represent both a user stage and its workflow-owned build phase;
/// this projector is deliberately not operation-ID-only.
/// </summary>
public interface IWorkflowOperationPhaseProjector
{
    /// <summary>
    /// Phases are keyed by workflow, operation, and stage, so two phases of one operation stay
    /// separate.
    /// </summary>
    WorkflowOperationPhaseProjection Project(WorkflowOperationPhaseProjectionInput input);
}
