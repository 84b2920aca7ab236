namespace Talletix.Data;

/// <summary>
/// Summarizes queue and workflow mutation targets derived from a pipeline topology.
/// </summary>
public sealed record PipelineExecutionTargetSummary(
    string DestinationId,
    string MutationKind,
    string QueueName,
    string WorkflowName,
    string WorkflowStage,
    string WorkflowStageSource,
    string Target,
    string? ItemKey = null,
    string? ItemKeyTemplate = null);
