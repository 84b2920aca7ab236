using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Keeps each finished script task's outcome in the open workspace's captured-result catalog, one
/// row per task (the task id is the idempotency key), and announces the change on the event bus.
/// Without an open workspace nothing is recorded.
/// </summary>
public sealed class WorkspaceCapturedResultRecorder : ICapturedResultRecorder
{
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IOperationalEventBus _events;

    public WorkspaceCapturedResultRecorder(IMcpWorkspaceServices workspaceServices, IOperationalEventBus events)
    {
        _workspaceServices = workspaceServices;
        _events = events;
    }

    public void RecordTaskFinished(ScriptTask task)
    {
        if (_workspaceServices.CurrentWorkspace is null || _workspaceServices.CapturedResults is not { } results) return;

        var status = task.Status switch
        {
            ScriptTaskStatus.Completed => "completed",
            ScriptTaskStatus.Failed => "failed",
            _ => "cancelled",
        };
        var sourceKind = task.Origin == ScriptTaskOrigin.QueueProcessor ? "worker" : JsonNamingPolicy.CamelCase.ConvertName(task.Origin.ToString());
        var payload = task.ReturnValues.Count == 0 ? null : SerializePayload(task.ReturnValues.Count == 1 ? task.ReturnValues[0] : task.ReturnValues);
        var saved = results.Upsert(new CapturedResultUpsert
        {
            IdempotencyKey = "task:" + task.Id,
            Status = status,
            SourceKind = sourceKind,
            TaskId = task.Id,
            ToolName = task.McpToolName,
            ScriptPath = task.ScriptPath,
            QueueName = task.QueueName,
            QueueItemKey = task.QueueItemKey,
            WorkflowName = task.WorkflowName,
            RunId = task.RunId,
            LedgerItemId = task.LedgerItemId,
            Stage = task.WorkflowStage,
            State = task.WorkflowState,
            Attempt = task.Attempt,
            PayloadJson = payload,
            ErrorJson = task.Error is null ? null : JsonSerializer.Serialize(new { message = task.Error }),
        });
        var payloadBytes = payload is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(payload);
        _events.Publish(new CapturedResultChangedEvent(DateTimeOffset.UtcNow, saved.ResultId, saved.Created ? "created" : "updated",
            status, sourceKind, task.Id, task.QueueName, task.QueueItemKey, task.WorkflowName, task.RunId, task.LedgerItemId, false, payloadBytes));
    }

    /// <summary>Script values are plain lists, maps and scalars; anything JSON cannot hold is kept as its text.</summary>
    private static string SerializePayload(object? value)
    {
        try
        {
            return JsonSerializer.Serialize(value);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            return JsonSerializer.Serialize(value?.ToString());
        }
    }
}
