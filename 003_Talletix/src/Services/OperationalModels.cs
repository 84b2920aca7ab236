/*
 * Two immutable records with value equality: one describes a failed task with its timing, queue,
 * worker and trigger context, the other an item within a workflow run.
 */
namespace Talletix.Services;

/// <summary>
/// Kind defaults to "task" and WorkflowName and RunId to null, so callers may leave off these last
/// three arguments.
/// </summary>
public sealed record OperationalTaskFailure(
    string TaskId,
    string Name,
    string Origin,
    string Status,
    DateTime StartTime,
    DateTime? EndTime,
    string? Error,
    string? QueueName,
    string? QueueItemKey,
    int? WorkerIndex,
    string? McpToolName,
    string? TriggerEvent,
    string Kind = "task",
    string? WorkflowName = null,
    string? RunId = null);

public sealed record OperationalAttentionItem(
    string Kind,
    string Severity,
    string WorkflowName,
    string RunId,
    string ItemId,
    string ItemKey,
    string Stage,
    string State,
    string Message,
    DateTime Timestamp,
    string LastError);
