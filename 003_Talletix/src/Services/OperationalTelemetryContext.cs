/*
 * Immutable record of optional workspace, workflow, run, task, queue, tool and result identifiers,
 * each defaulting to null.
 */
namespace Talletix.Services;

public sealed record OperationalTelemetryContext(
    string? WorkspaceName = null,
    string? WorkspacePath = null,
    string? ActiveWorkflowName = null,
    string? RunId = null,
    string? TaskId = null,
    string? QueueName = null,
    string? QueueItemKey = null,
    string? ToolName = null,
    string? ResultId = null);
