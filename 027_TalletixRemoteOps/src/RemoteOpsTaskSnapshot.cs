namespace Talletix.RemoteOps;

/// <summary>
/// Logs-included projection of a running task — returned by
/// <c>RemoteOpsApi.GetTask(taskId)</c>. Includes the full log tail and error
/// stack. Use this when the agent wants to inspect a specific task in
/// detail (debugging, post-mortem, etc.).
/// </summary>
public sealed record RemoteOpsTaskSnapshot(
      string                            TaskId
    , string                            Name
    , string                            Origin
    , string                            Status
    , DateTime?                         StartTime
    , DateTime?                         EndTime
    , long                              DurationMs
    , string?                           Error
    , object?                           Result     // present only on terminal snapshots of finished RemoteOps tool calls; null otherwise
    , string?                           QueueName
    , string?                           QueueItemKey
    , int?                              WorkerIndex
    , string?                           McpToolName
    , string?                           TriggerEvent
    , string?                           TriggerPattern
    , IReadOnlyList<RemoteOpsTaskLogEntry> Logs
);
