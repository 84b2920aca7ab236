/*
 * Reports the state of the current workspace's workflow operations and starts an operation's entry
 * script as a background task. GetState loads the manifest, then gathers queue names, worker
 * definitions and statuses, workflow names and optional map state once, and shares them across
 * every operation's state build. The control room state is then derived from the built operations.
 * StartOperation first calls GetState again, so preflight results reflect the moment of starting.
 * It refuses when any check is an Error or the operation cannot start; otherwise it preprocesses
 * the script and hands it to the task manager.
 */
using System.Linq;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Processes;

namespace Talletix.Services;

/// <summary>
/// Application-layer read/write service for the workflow operations surface.
/// </summary>
public sealed class WorkflowOperationsService : IWorkflowOperationsService
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ScriptTaskManager _taskManager;
    private readonly IScriptContextFactory _scriptContextFactory;
    private readonly WorkflowOperationsManifestRepository _manifestRepository;
    /// <summary>
    /// Optional; when null, operations are built without map state.
    /// </summary>
    private readonly IWorkflowMapService? _workflowMapService;
    private readonly IFileSystem _fileSystem;
    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    private readonly WorkflowControlRoomStateBuilder _controlRoomBuilder;
    private readonly WorkflowOperationStateBuilder _operationStateBuilder;

    public WorkflowOperationsService(
        WorkspaceServiceManager workspaceServices,
        IQueueWorkerService workerService,
        ScriptTaskManager taskManager,
        IScriptContextFactory scriptContextFactory,
        WorkflowOperationsManifestRepository? manifestRepository = null,
        IWorkflowMapService? workflowMapService = null,
        IFileSystem? fileSystem = null,
        ScriptLanguageEngineRegistry? engineRegistry = null)
    {
        _workspaceServices = workspaceServices;
        _taskManager = taskManager;
        _scriptContextFactory = scriptContextFactory;
        // The file system must be assigned first, because the default manifest repository on the
        // next line is built over the same instance.
        _fileSystem = fileSystem ?? new PhysicalFileSystem();
        _manifestRepository = manifestRepository ?? new WorkflowOperationsManifestRepository(_fileSystem);
        _workflowMapService = workflowMapService;
        _engineRegistry = engineRegistry ?? ScriptLanguageEngineRegistry.CreateDefault();
        _controlRoomBuilder = new WorkflowControlRoomStateBuilder(_workspaceServices, _taskManager);
        // The preflight builder is reached only through the operation state builder, which also
        // receives the worker service; that service is not kept in a field.
        var preflightBuilder = new WorkflowOperationPreflightBuilder(_workspaceServices);
        _operationStateBuilder = new WorkflowOperationStateBuilder(_workspaceServices, workerService, preflightBuilder);
    }

    public WorkflowOperationsState GetState(WorkflowOperationsStateOptions? options = null)
    {
        // A null options argument means the full state.
        options ??= WorkflowOperationsStateOptions.Full;
        var workspace = _workspaceServices.CurrentWorkspace;
        // With no workspace open, no manifest is loaded and an empty state with the no-workspace
        // control room is returned.
        if (workspace is null)
        {
            return new WorkflowOperationsState(
                false,
                null,
                null,
                null,
                null,
                false,
                [],
                [],
                WorkflowControlRoomState.NoWorkspace(),
                "No workspace is open.");
        }

        var manifest = _manifestRepository.Load(workspace);
        // These lookups run once per call and are reused for every operation rather than repeated
        // for each one.
        var queueNames = _operationStateBuilder.GetQueueNames();
        var workerDefinitions = _operationStateBuilder.GetWorkerDefinitions(queueNames);
        var workerStatuses = _operationStateBuilder.GetWorkerStatuses();
        var workflowNames = WorkflowOperationStateBuilder.GetWorkflowNames(workspace);
        var mapState = GetWorkflowMapState();
        var operations = manifest.Operations
            .Select(operation => _operationStateBuilder.Build(
                workspace,
                manifest,
                operation,
                workflowNames,
                queueNames,
                workerDefinitions,
                workerStatuses,
                mapState,
                options.IncludeModuleProgress))
            .ToList();
        // A missing manifest takes precedence over an empty operation list; otherwise no message
        // is set.
        var message = !manifest.Exists
            ? "No workflow operations manifest found in this workspace."
            : operations.Count == 0
                ? "No valid workflow operations are available."
                : null;

        var controlRoom = _controlRoomBuilder.Build(workspace, operations);

        return new WorkflowOperationsState(
            true,
            workspace.Name,
            workspace.RootPath,
            _workspaceServices.ActiveWorkflowName,
            manifest.ManifestPath,
            manifest.Exists,
            operations,
            manifest.Issues,
            controlRoom,
            message);
    }

    public WorkflowOperationStartResult StartOperation(string operationId)
    {
        // State is rebuilt with control-room options so the checks used below are current.
        var state = GetState(WorkflowOperationsStateOptions.ControlRoom);
        // The id match ignores case, and the first matching operation wins.
        var operation = state.Operations.FirstOrDefault(item => string.Equals(item.Id, operationId, StringComparison.OrdinalIgnoreCase));
        if (operation is null)
        {
            return new WorkflowOperationStartResult(false, operationId, null, $"Workflow operation '{operationId}' was not found.", []);
        }

        var blockingChecks = operation.PreflightChecks.Where(check => check.Status == WorkflowOperationCheckStatus.Error).ToList();
        // The message picks the first cause that applies, in order: no script, unresolved script,
        // unknown workflow, active workflow mismatch, then a generic failure. The returned list
        // holds only Error checks and may be empty when CanStart alone blocks the start.
        if (blockingChecks.Count > 0 || !operation.CanStart)
        {
            var blockedMessage = string.IsNullOrWhiteSpace(operation.EntryScript)
                ? "Operation was not started because it does not define an entry script."
            : string.IsNullOrWhiteSpace(operation.ResolvedEntryScriptPath)
                    ? "Operation was not started because the entry script is not available."
                    : !operation.WorkflowKnown
                        ? $"Operation was not started because workflow '{operation.WorkflowName}' is not listed under workflows/."
                        : !string.Equals(_workspaceServices.ActiveWorkflowName, operation.WorkflowName, StringComparison.OrdinalIgnoreCase)
                            ? $"Operation was not started because active workflow must be '{operation.WorkflowName}'."
                            : "Operation was not started because blocking preflight checks failed.";
            return new WorkflowOperationStartResult(false, operation.Id, null, blockedMessage, blockingChecks);
        }

        var workspace = _workspaceServices.CurrentWorkspace;
        // The workspace is read again here, and a null workspace or script path ends the call
        // without starting anything.
        if (workspace is null || operation.ResolvedEntryScriptPath is null)
        {
            return new WorkflowOperationStartResult(false, operation.Id, null, "Operation was not started because the workspace or entry script is no longer available.", blockingChecks);
        }

        try
        {
            var file = new ScriptFile(operation.ResolvedEntryScriptPath, false, _fileSystem);
            var preprocessed = new ScriptPreprocessor(_fileSystem).Process(file, workspace);
            var scriptContext = _scriptContextFactory.Create();
            // The script language is detected from the file name.
            var language = _engineRegistry.DetectLanguage(file.Name);
            // The preprocessed combined source, timeout and context requirement are passed to the
            // task manager, which returns the id of the started task.
            var taskId = _taskManager.StartAsync(
                $"Workflow operation: {operation.Title}",
                preprocessed.CombinedSource,
                scriptContext,
                preprocessed.TimeoutMs,
                requiresContext: preprocessed.RequiresContext,
                language: language,
                sourceFilePath: file.FilePath,
                workspaceRoot: null,
                workflowDirectory: null);

            return new WorkflowOperationStartResult(true, operation.Id, taskId, $"Started '{operation.Title}' as task {taskId}.", []);
        }
        catch (Exception ex)
        {
            // Any exception from preprocessing, context creation or starting becomes a failure
            // result; blockingChecks is always empty at this point.
            return new WorkflowOperationStartResult(false, operation.Id, null, $"Operation could not be started: {ex.Message}", blockingChecks);
        }
    }

    /// <summary>
    /// Returns null when no map service exists or its GetState throws, so a map failure never fails
    /// the operations state.
    /// </summary>
    private WorkflowMapState? GetWorkflowMapState()
    {
        if (_workflowMapService is null)
        {
            return null;
        }

        try
        {
            return _workflowMapService.GetState();
        }
        catch
        {
            return null;
        }
    }
}
