namespace Talletix.Data;

/// <summary>
/// Describes the mutation destination model used by persisted pipeline execution reports.
/// </summary>
public sealed record PipelineExecutionDestination(
    string Kind,
    string Collection,
    bool Supported,
    string Reason,
    string? DestinationId = null,
    string? Target = null,
    string? QueueName = null,
    string? WorkflowName = null,
    string? WorkflowStage = null,
    bool? QueueOpen = null,
    bool? LedgerOpen = null);
