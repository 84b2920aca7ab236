using System.Collections.Concurrent;
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>
/// Starts scripts as background tasks and tracks them: status, errors, return values, stop.
/// Tasks that run elsewhere (queue workers, interception) register here so they show up too.
/// </summary>
public sealed partial class ScriptTaskManager
{
    private static string? _lastMcpTaskId;

    private readonly ScriptRuntimeEngineFactory _engineFactory;
    private readonly IOperationalEventBus? _events;
    private readonly Func<string, ScriptLanguage>? _detectLanguage;
    private readonly ConcurrentDictionary<string, ScriptTask> _tasks = new();
    private readonly ICapturedResultRecorder? _capturedResults;

    public ScriptTaskManager(ScriptRuntimeEngineFactory engineFactory, IOperationalEventBus? events = null, Func<string, ScriptLanguage>? language = null,
        ICapturedResultRecorder? capturedResults = null)
    {
        _engineFactory = engineFactory;
        _events = events;
        _detectLanguage = language;
        _capturedResults = capturedResults;
    }

    /// <summary>Raised on every status change, on the thread that made it.</summary>
    public event EventHandler<ScriptTask>? TaskStatusChanged;

    /// <summary>How long a script may wait on its promises; 0 or less means no limit.</summary>
    public int PromiseTimeoutMinutes { get; set; } = 1440;

    /// <summary>The id of the task most recently started by an MCP tool call.</summary>
    public static string? GetLastMcpTaskId() => _lastMcpTaskId;

    public IReadOnlyList<ScriptTask> GetTasks() => _tasks.Values.OrderByDescending(t => t.StartTime).ToList();

    public ScriptTask? GetTask(string taskId) => _tasks.GetValueOrDefault(taskId);

    /// <summary>
    /// Starts the script in the background and returns its task id at once. The language comes
    /// from the argument, else from the source file's name, else JavaScript. beforeRun gets the
    /// task id before the script starts, so state the script reads at once is attached in time.
    /// </summary>
    public string StartAsync(
        string name,
        string source,
        ScriptContext context,
        int? timeoutMs = null,
        ScriptTaskOrigin origin = ScriptTaskOrigin.User,
        bool requiresContext = false,
        ScriptLanguage? language = null,
        string? sourceFilePath = null,
        string? mcpToolName = null,
        string? workflowName = null,
        string? workspaceRoot = null,
        string? workflowDirectory = null,
        string? workingDirectory = null,
        Action<string>? beforeRun = null)
    {
        var cts = new CancellationTokenSource();
        if (timeoutMs is > 0) cts.CancelAfter(timeoutMs.Value);
        var path = sourceFilePath ?? workingDirectory;
        var task = Register(name, cts, origin);
        task.ScriptPath = path;
        task.ScriptSource = source;
        task.TimeoutMs = timeoutMs;
        task.McpToolName = mcpToolName;
        task.WorkflowName = workflowName ?? context.WorkflowName;
        task.Language = language ?? (path != null && _detectLanguage != null ? _detectLanguage(path) : ScriptLanguage.JavaScript);

        context.TaskId = task.Id;
        context.Origin = origin;
        context.CancellationToken = cts.Token;
        var promiseTimeout = PromiseTimeoutMinutes > 0 ? TimeSpan.FromMinutes(PromiseTimeoutMinutes) : TimeSpan.FromDays(365);
        beforeRun?.Invoke(task.Id);

        _ = Task.Run(async () =>
        {
            try
            {
                task.Engine = _engineFactory.Create(task.Language, context, promiseTimeout, cts.Token);
                using var registration = cts.Token.Register(() => task.Engine?.Stop());
                var result = await task.Engine.ExecuteAsync(source);
                if (cts.IsCancellationRequested)
                    Finish(task, task.StopRequested ? ScriptTaskStatus.Stopped : ScriptTaskStatus.Failed,
                        task.StopRequested ? null : $"Script timed out after {timeoutMs} ms");
                else if (result.Success)
                    Finish(task, ScriptTaskStatus.Completed, null, result.ReturnValues);
                else
                    Finish(task, ScriptTaskStatus.Failed, result.Error);
            }
            catch (Exception ex)
            {
                Finish(task, task.StopRequested ? ScriptTaskStatus.Stopped : ScriptTaskStatus.Failed, task.StopRequested ? null : ex.Message);
            }
            finally
            {
                task.Engine?.Dispose();
                task.Engine = null;
                cts.Dispose();
                task.Cancellation = null;
            }
        });
        return task.Id;
    }

    /// <summary>Tracks a task that its caller runs itself; the caller reports its end.</summary>
    public ScriptTask RegisterExternalTask(string name, CancellationTokenSource cancellation, ScriptTaskOrigin origin)
        => Register(name, cancellation, origin);

    public void CompleteExternalTask(string taskId, ScriptTaskStatus status, string? errorMessage = null, List<object>? returnValues = null)
    {
        if (_tasks.TryGetValue(taskId, out var task))
            Finish(task, status, errorMessage, returnValues);
    }

    /// <summary>Stops a running task. False when it is unknown or already finished.</summary>
    public bool Stop(string taskId)
    {
        if (!_tasks.TryGetValue(taskId, out var task) || task.IsFinished)
            return false;
        task.StopRequested = true;
        var engine = task.Engine;
        try { task.Cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        // Cancelling can let the task finish and dispose its engine before this line.
        try { engine?.Stop(); } catch (ObjectDisposedException) { }
        // A task run by its caller has no engine here, so it is marked stopped now.
        if (engine is null)
            Finish(task, ScriptTaskStatus.Stopped, null);
        return true;
    }

    public void StopAll()
    {
        foreach (var task in _tasks.Values.Where(t => !t.IsFinished).ToList())
            Stop(task.Id);
    }

    /// <summary>Forgets every finished task.</summary>
    public void ClearCompleted()
    {
        var removed = _tasks.Values.Where(t => t.IsFinished).Count(t => _tasks.TryRemove(t.Id, out _));
        _events?.Publish(new ScriptTasksClearedEvent(removed));
    }

    private ScriptTask Register(string name, CancellationTokenSource cancellation, ScriptTaskOrigin origin)
    {
        var task = new ScriptTask
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = name,
            Origin = origin,
            Status = ScriptTaskStatus.Running,
            Cancellation = cancellation
        };
        _tasks[task.Id] = task;
        if (origin == ScriptTaskOrigin.Mcp) _lastMcpTaskId = task.Id;
        _events?.Publish(new ScriptTaskStartedEvent(task.Id, task.Name, task.Origin, task.Status,
            task.QueueName, task.QueueItemKey, task.WorkerIndex, task.McpToolName, task.TriggerEvent));
        TaskStatusChanged?.Invoke(this, task);
        return task;
    }

    private void Finish(ScriptTask task, ScriptTaskStatus status, string? error, List<object>? returnValues = null)
    {
        lock (task)
        {
            // The first end wins: a script that fails after being stopped stays stopped.
            if (task.IsFinished) return;
            task.Status = status;
            task.Error = error;
            task.ReturnValues = returnValues ?? task.ReturnValues;
            task.EndTime = DateTime.UtcNow;
        }
        _events?.Publish(new ScriptTaskStatusChangedEvent(task.Id, task.Name, task.Origin, task.Status, task.Error,
            task.QueueName, task.QueueItemKey, task.WorkerIndex, task.McpToolName, task.TriggerEvent));
        _capturedResults?.RecordTaskFinished(task);
        TaskStatusChanged?.Invoke(this, task);
    }
}

/// <summary>Keeps each finished task's outcome (status, error, return values) in the workspace's captured-result catalog.</summary>
public interface ICapturedResultRecorder
{
    void RecordTaskFinished(ScriptTask task);
}
