/*
 * Defines a script run's tracking record: who started it, its status, its run details, and the
 * events published when a task starts, changes status, logs or is cleared. ScriptTaskManager sets
 * status, end time, error and return values through internal setters, while run details such as
 * queue and worker data stay publicly settable. IsFinished treats every status except Queued,
 * Running and Promised as an end state.
 */
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>Who started a script task.</summary>
public enum ScriptTaskOrigin
{
    User,
    QueueProcessor,
    Event,
    Intercept,
    ToolCall,
    /// <summary>
    /// Register stores Mcp tasks' ids as the last MCP task, and McpScriptAccessPolicy limits their
    /// MongoDB access.
    /// </summary>
    Mcp,
    Automation,
    System
}

public enum ScriptTaskStatus
{
    Queued,
    Running,
    /// <summary>The script returned but still waits on a promise it made.</summary>
    Promised,
    Completed,
    Failed,
    /// <summary>Stopped by a user or caller.</summary>
    Stopped,
    Cancelled,
    /// <summary>Older name for Completed.</summary>
    Succeeded = Completed
}

/// <summary>One script run tracked by the ScriptTaskManager.</summary>
public sealed partial class ScriptTask
{
    /// <summary>
    /// Register sets this to the first 8 hex characters of a new GUID.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ScriptTaskOrigin Origin { get; init; }
    /// <summary>
    /// Defaults to Queued, but Register starts every task as Running.
    /// </summary>
    public ScriptTaskStatus Status { get; internal set; } = ScriptTaskStatus.Queued;
    /// <summary>
    /// Taken when the object is built; GetTasks sorts newest first by it.
    /// </summary>
    public DateTime StartTime { get; internal set; } = DateTime.UtcNow;
    public DateTime? EndTime { get; internal set; }
    public string? Error { get; internal set; }
    /// <summary>
    /// Kept unchanged when a task ends without return values.
    /// </summary>
    public List<object> ReturnValues { get; internal set; } = [];

    public ScriptLanguage Language { get; set; }
    public string? ScriptPath { get; set; }
    /// <summary>The source text the task runs, as handed to the task manager.</summary>
    public string? ScriptSource { get; set; }
    public string? WorkflowName { get; set; }
    public string? QueueName { get; set; }
    public string? QueueItemKey { get; set; }
    public int? WorkerIndex { get; set; }
    public int Attempt { get; set; }
    public int? TimeoutMs { get; set; }
    public string? McpToolName { get; set; }
    public string? TriggerEvent { get; set; }
    /// <summary>
    /// Set inside the background run and nulled after disposal; Stop uses a null engine to mark
    /// external tasks stopped at once.
    /// </summary>
    public IScriptEngine? Engine { get; set; }

    /// <summary>
    /// StartAsync disposes and clears it when its run ends; Stop cancels it while it is set.
    /// </summary>
    internal CancellationTokenSource? Cancellation { get; set; }
    internal bool StopRequested { get; set; }

    public bool IsFinished => Status is not (ScriptTaskStatus.Queued or ScriptTaskStatus.Running or ScriptTaskStatus.Promised);
}

public sealed record ScriptTaskStartedEvent(
    string TaskId, string Name, ScriptTaskOrigin Origin, ScriptTaskStatus Status,
    string? QueueName, string? QueueItemKey, int? WorkerIndex, string? McpToolName, string? TriggerEvent) : IOperationalEvent
{
    /// <summary>
    /// Stamped when the event is built, not when the task started.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record ScriptTaskStatusChangedEvent(
    string TaskId, string Name, ScriptTaskOrigin Origin, ScriptTaskStatus Status, string? Error,
    string? QueueName, string? QueueItemKey, int? WorkerIndex, string? McpToolName, string? TriggerEvent) : IOperationalEvent
{
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record ScriptTaskLogAddedEvent(string TaskId, string Level, string Message) : IOperationalEvent
{
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record ScriptTasksClearedEvent(int RemovedCount) : IOperationalEvent
{
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
