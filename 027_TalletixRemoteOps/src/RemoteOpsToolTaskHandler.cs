/*
 * Exposes workspace tools and script tasks over RPC. The tool methods need an open workspace: a
 * tool is found by name, its script file is loaded and preprocessed, and the trust service judges
 * the combined source before RunToolAsync hands it to the script task manager. Runs are named with
 * the RemoteOps: prefix, which CreateSnapshot later checks before it exposes a task's return
 * values. Task listing, lookup and cancel read the task manager directly and do not check for a
 * workspace.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// tools.* and tasks.*: declared workspace tools, their trust verdict and execution as script tasks,
/// and the task list the script task manager keeps.
/// </summary>
public sealed class RemoteOpsToolTaskHandler
{
    /// <summary>
    /// Task list page: take defaults to 50 and is capped at 500.
    /// </summary>
    private const int DefaultTaskPageSize = 50;
    private const int MaxTaskPageSize = 500;
    /// <summary>
    /// A snapshot with logs carries at most the newest 200 entries.
    /// </summary>
    private const int MaxTaskLogEntries = 200;
    /// <summary>
    /// Used when the preprocessed script sets no timeout of its own.
    /// </summary>
    private const int DefaultToolTimeoutMs = 120_000;
    /// <summary>
    /// Marks the tasks that RunToolAsync starts; CreateSnapshot exposes return values only for
    /// names with this ordinal prefix.
    /// </summary>
    private const string ToolTaskPrefix = "RemoteOps:";

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IWorkspaceToolRegistry _tools;
    private readonly IRemoteOpsToolTrustService _toolTrust;
    private readonly ScriptTaskManager _taskManager;
    private readonly IScriptContextFactory _contextFactory;
    private readonly IFileSystem _fileSystem;

    public RemoteOpsToolTaskHandler(
        IMcpWorkspaceServices workspaceServices,
        IWorkspaceToolRegistry tools,
        IRemoteOpsToolTrustService toolTrust,
        ScriptTaskManager taskManager,
        IScriptContextFactory contextFactory,
        IFileSystem fileSystem)
    {
        _workspaceServices = workspaceServices;
        _tools = tools;
        _toolTrust = toolTrust;
        _taskManager = taskManager;
        _contextFactory = contextFactory;
        _fileSystem = fileSystem;
    }

    public RemoteOpsToolsListResult GetToolsList()
    {
        RequireWorkspace();
        // Global tools come first and workflow tools follow, each labelled with its scope; the
        // count is the length of that combined array.
        var items = _tools.GlobalTools.Select(tool => CreateToolSummary(tool, "global"))
            .Concat(_tools.WorkflowToolDefinitions.Select(tool => CreateToolSummary(tool, "workflow")))
            .ToArray();
        return new RemoteOpsToolsListResult(_workspaceServices.ActiveWorkflowName, items.Length, items);
    }

    public RemoteOpsToolTrustEvaluation EvaluateToolTrust(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "toolName");
        var workspace = RequireWorkspace();
        var tool = GetRequiredTool(parameters);
        // Trust is judged as for a call with empty arguments "{}", over the same preprocessed
        // source that a run would use.
        return Evaluate(workspace, tool, LoadScript(workspace, tool).CombinedSource, "{}");
    }

    /// <summary>
    /// The tool's arguments reach the script as ToolArgsJson. Unless "await" is false the call
    /// waits for the task to finish (or the request to time out) and returns the final snapshot.
    /// </summary>
    public async ValueTask<object> RunToolAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "toolName", "arguments", "parameters", "await");
        var workspace = RequireWorkspace();
        var tool = GetRequiredTool(parameters);
        // await defaults to true.
        var awaitCompletion = RemoteOpsParameterReader.GetBoolParam(parameters, "await", true);
        var argumentsJson = GetArgumentsJson(parameters);
        var script = LoadScript(workspace, tool);
        // The combined source that will run is judged together with the real arguments. When trust
        // is required but not given, the run stops before any task exists, and the evaluation is
        // sent back as the error data.
        var trust = Evaluate(workspace, tool, script.CombinedSource, argumentsJson);
        if (trust.Required && !trust.Trusted)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.TrustDenied, $"Workspace tool '{tool.Name}' is not trusted: {trust.Reason}", trust);
        }

        // A fresh context per run carries the arguments JSON to the script as ToolArgsJson.
        var context = _contextFactory.Create();
        context.ToolArgsJson = argumentsJson;
        var scriptPath = _tools.ResolveScriptPath(tool);
        var timeoutMs = script.TimeoutMs ?? DefaultToolTimeoutMs;
        // Workflow tools run under the active workflow name and global ones under none. The
        // returned id is what tasks.get and tasks.cancel take later.
        var taskId = _taskManager.StartAsync(
            ToolTaskPrefix + tool.Name,
            script.CombinedSource,
            context,
            timeoutMs,
            ScriptTaskOrigin.ToolCall,
            script.RequiresContext,
            null,
            scriptPath,
            tool.Name,
            IsWorkflowTool(tool) ? _workspaceServices.ActiveWorkflowName : null,
            workspace.RootPath);
        if (awaitCompletion)
        {
            // Polls every 50 ms until the task reports finished or can no longer be found.
            // Cancelling the request ends the wait with an exception from Task.Delay, but this
            // method does not stop the task.
            while (_taskManager.GetTask(taskId) is { IsFinished: false })
            {
                await Task.Delay(50, cancellationToken);
            }
        }

        // Without await, the snapshot shows whatever state the task has right after it starts.
        return new RemoteOpsToolRunResult(tool.Name, taskId, awaitCompletion, CreateSnapshot(_taskManager.GetTask(taskId)!, includeLogs: true), trust);
    }

    public RemoteOpsTasksListResult GetTasksList(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTaskPageSize, MaxTaskPageSize);
        var tasks = _taskManager.GetTasks();
        // Takes the first take tasks in the order the manager returns them, without logs; HasMore
        // is set when the manager holds more tasks than were returned.
        var items = tasks.Take(take).Select(task => CreateSnapshot(task, includeLogs: false)).ToArray();
        return new RemoteOpsTasksListResult(tasks.Count, take, tasks.Count > items.Length, items);
    }

    public RemoteOpsTaskSnapshot GetTask(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "taskId", "includeLogs");
        // includeLogs defaults to true here, unlike the list, which never includes logs.
        var includeLogs = RemoteOpsParameterReader.GetBoolParam(parameters, "includeLogs", true);
        return CreateSnapshot(GetRequiredTask(parameters), includeLogs);
    }

    /// <summary>
    /// Cancelling a finished task is not an error: Cancelled is false and Status is the final one.
    /// </summary>
    public RemoteOpsTaskCancelResult CancelTask(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "taskId");
        var task = GetRequiredTask(parameters);
        // Stop is called only for unfinished tasks, and Cancelled is also false when Stop returns
        // false.
        var cancelled = !task.IsFinished && _taskManager.Stop(task.Id);
        return new RemoteOpsTaskCancelResult(task.Id, cancelled, task.Status.ToString());
    }

    private Workspace RequireWorkspace() =>
        _workspaceServices.CurrentWorkspace
        ?? throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });

    private WorkspaceToolDefinition GetRequiredTool(JsonElement? parameters)
    {
        var toolName = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "toolName");
        return _tools.GetTool(toolName)
            ?? throw RemoteOpsParameterReader.InvalidParams($"Workspace tool '{toolName}' was not found.", new { toolName });
    }

    private ScriptTask GetRequiredTask(JsonElement? parameters)
    {
        var taskId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "taskId");
        return _taskManager.GetTask(taskId)
            ?? throw RemoteOpsParameterReader.InvalidParams($"Task '{taskId}' was not found.", new { taskId });
    }

    /// <summary>
    /// Resolves the script path through the registry and checks it through the injected file
    /// system. A blank path or a missing file is an invalid-params error that names the tool and
    /// its declared script.
    /// </summary>
    private PreprocessedScript LoadScript(Workspace workspace, WorkspaceToolDefinition tool)
    {
        var scriptPath = _tools.ResolveScriptPath(tool);
        if (string.IsNullOrWhiteSpace(scriptPath) || !_fileSystem.FileExists(scriptPath))
        {
            throw RemoteOpsParameterReader.InvalidParams($"The script of workspace tool '{tool.Name}' was not found.", new { toolName = tool.Name, script = tool.Script });
        }

        var file = new ScriptFile(scriptPath, fileSystem: _fileSystem);
        file.Load();
        // Preprocessing against the workspace yields the combined source, the timeout and the
        // context flag that RunToolAsync uses.
        return new ScriptPreprocessor(_fileSystem).Process(file, workspace);
    }

    private RemoteOpsToolTrustEvaluation Evaluate(Workspace workspace, WorkspaceToolDefinition tool, string combinedSource, string argumentsJson)
    {
        var scriptPath = _tools.ResolveScriptPath(tool);
        var workflowTool = IsWorkflowTool(tool);
        // The script path is sent relative to the workspace root when it lies inside it, and
        // absolute otherwise; global tools send an empty workflow name.
        return _toolTrust.Evaluate(new RemoteOpsToolTrustInput(
            tool.Name,
            workflowTool ? "workflow" : "global",
            workflowTool ? _workspaceServices.ActiveWorkflowName : string.Empty,
            tool.Script,
            workspace.ContainsPath(scriptPath) ? workspace.GetRelativePath(scriptPath) : scriptPath,
            combinedSource,
            null,
            [],
            argumentsJson));
    }

    /// <summary>
    /// A tool counts as a workflow tool only when the registry's workflow definitions contain it;
    /// every other tool is treated as global.
    /// </summary>
    private bool IsWorkflowTool(WorkspaceToolDefinition tool) => _tools.WorkflowToolDefinitions.Contains(tool);

    /// <summary>
    /// "arguments" wins over its alias "parameters"; either must be a JSON object when given.
    /// </summary>
    private static string GetArgumentsJson(JsonElement? parameters)
    {
        // No params object means empty arguments.
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } obj)
        {
            return "{}";
        }

        foreach (var name in new[] { "arguments", "parameters" })
        {
            // A JSON null counts as absent, so "arguments": null falls back to parameters. Any
            // other non-object value, such as [1] or "x", is rejected.
            if (obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                return value.ValueKind == JsonValueKind.Object
                    ? value.GetRawText()
                    : throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be an object.", new { name });
            }
        }

        return "{}";
    }

    private static RemoteOpsToolSummary CreateToolSummary(WorkspaceToolDefinition tool, string scope) =>
        new(tool.Name, tool.Description ?? string.Empty, tool.Script, scope, null, tool.InputSchema, false);

    /// <summary>
    /// Return values are included only for finished Remote Ops tool runs, so payloads of other tasks
    /// never leave the node through the task list.
    /// </summary>
    private static RemoteOpsTaskSnapshot CreateSnapshot(ScriptTask task, bool includeLogs)
    {
        // A running task has no end time, so its duration is measured up to now and grows between
        // calls.
        var end = task.EndTime ?? DateTime.UtcNow;
        // A single return value is sent bare; zero values or several values are sent as the whole
        // list.
        var result = task.IsFinished && task.Name.StartsWith(ToolTaskPrefix, StringComparison.Ordinal)
            ? (object)(task.ReturnValues.Count == 1 ? task.ReturnValues[0] : task.ReturnValues)
            : null;
        var logs = includeLogs
            ? task.RecentLogs.TakeLast(MaxTaskLogEntries).Select(log => new RemoteOpsTaskLogEntry(log.Timestamp, log.Level, log.Message)).ToArray()
            : [];
        return new RemoteOpsTaskSnapshot(
            task.Id,
            task.Name,
            task.Origin.ToString(),
            task.Status.ToString(),
            task.StartTime,
            task.EndTime,
            (long)(end - task.StartTime).TotalMilliseconds,
            task.Error,
            result,
            task.QueueName,
            task.QueueItemKey,
            task.WorkerIndex,
            task.McpToolName,
            task.TriggerEvent,
            task.TriggerPattern,
            logs);
    }
}

public sealed record RemoteOpsTaskLogEntry(DateTime Timestamp, string Level, string Message);

public sealed record RemoteOpsTaskCancelResult(string TaskId, bool Cancelled, string Status);
