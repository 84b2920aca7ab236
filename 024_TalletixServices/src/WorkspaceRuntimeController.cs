/*
 * Coordinates a workspace's lifetime across the runtime services. Opening checks the folder,
 * closes any current workspace, prepares the new one and hands it to the service manager, queue
 * workers, optional interception service, event dispatcher and DOM mutation runtime. It then
 * records the workspace as recent and restores its saved workflow. Closing unloads the workers and
 * dispatcher, clears the DOM triggers and tells the service manager the workspace is gone. One
 * semaphore keeps opens and closes from interleaving, and both events are raised after it is
 * released, so handlers can call back into the controller.
 */
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Opens and closes the workspace for the whole runtime: its stores, the global events.json,
/// queues.json and DOM mutation triggers, the recent-workspace list and the workflow that was
/// active when the workspace was last used.
/// </summary>
public sealed class WorkspaceRuntimeController : IWorkspaceRuntimeController
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IScriptEventDispatcher _eventDispatcher;
    private readonly IQueueWorkerService _workers;
    private readonly IDomMutationRuntimeService _domMutationRuntime;
    private readonly IWorkflowRuntimeController _workflowRuntime;
    private readonly IAppSettingsRepository _appSettings;
    private readonly IRecentWorkspacesRepository _recentWorkspaces;
    private readonly IFileSystem _fileSystem;
    private readonly IConsoleLogger _log;
    private readonly IRequestInterceptionRuntimeService? _interception;
    /// <summary>
    /// A one-slot semaphore rather than a lock, because the open path awaits SwitchWorkflowAsync
    /// while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceRuntimeController(
        WorkspaceServiceManager workspaceServices,
        IScriptEventDispatcher eventDispatcher,
        IQueueWorkerService workers,
        IDomMutationRuntimeService domMutationRuntime,
        IWorkflowRuntimeController workflowRuntime,
        IAppSettingsRepository appSettings,
        IRecentWorkspacesRepository recentWorkspaces,
        IFileSystem fileSystem,
        IConsoleLogger log,
        IRequestInterceptionRuntimeService? interception = null)
    {
        _workspaceServices = workspaceServices;
        _eventDispatcher = eventDispatcher;
        _workers = workers;
        _domMutationRuntime = domMutationRuntime;
        _workflowRuntime = workflowRuntime;
        _appSettings = appSettings;
        _recentWorkspaces = recentWorkspaces;
        _fileSystem = fileSystem;
        _log = log;
        _interception = interception;
    }

    /// <summary>
    /// Read through the service manager rather than stored here, so it follows OnWorkspaceChanged
    /// and OnWorkspaceClosed.
    /// </summary>
    public Workspace? CurrentWorkspace => _workspaceServices.CurrentWorkspace;

    public event Action<WorkspaceOpenResult>? WorkspaceOpened;
    public event Action? WorkspaceClosed;

    /// <summary>
    /// A workspace already open is closed first. The folder must exist; its standard subfolders
    /// are created. The saved active workflow is switched to again when it still exists and is
    /// enabled.
    /// </summary>
    public async Task<WorkspaceOpenResult> OpenWorkspaceAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        WorkspaceOpenResult result;
        // Awaited before the try, so a cancelled wait throws without reaching the finally;
        // releasing a slot that was never taken would let two callers in at once.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing folder fails without touching the workspace that is already open.
            if (string.IsNullOrWhiteSpace(path) || !_fileSystem.DirectoryExists(path))
            {
                result = new WorkspaceOpenResult(false, null, $"Workspace folder not found: {path}");
            }
            else
            {
                // Closing happens only after the folder check passes. If a later step throws, the
                // old workspace is already closed and a failed result is returned.
                if (CurrentWorkspace is not null) CloseCore();

                var workspace = new Workspace(path, _fileSystem);
                // Subfolders exist before any service is given the workspace.
                workspace.EnsureStructure();
                _workspaceServices.OnWorkspaceChanged(workspace);
                _workers.SetWorkspace(workspace);
                // Intercept scripts given by a relative path resolve against the open workspace.
                _interception?.SetWorkspace(workspace);
                // Order matters: the workers get the workspace before loading its queue config.
                // The dispatcher loads its config before the DOM triggers are read from it.
                _workers.LoadGlobalConfig(workspace);
                _eventDispatcher.LoadGlobalConfig(workspace);
                _domMutationRuntime.ConfigureTriggers(_eventDispatcher.GetDomMutationTriggers(null), workspace);
                _recentWorkspaces.RecordOpened(workspace.RootPath, workspace.Name);
                _log.Log("INFO", "[Workspace] Opened: " + workspace.RootPath);

                // The saved workflow is keyed by workspace name, e.g. a workspace named "sales"
                // reads "ActiveWorkflow:sales", so workspaces with one name share the entry.
                var savedWorkflow = _appSettings.Get("ActiveWorkflow:" + workspace.Name);
                // The name must match case-sensitively and be enabled. Otherwise the open still
                // succeeds with no workflow switch.
                if (!string.IsNullOrWhiteSpace(savedWorkflow)
                    && workspace.GetWorkflowNames().Contains(savedWorkflow, StringComparer.Ordinal)
                    && workspace.IsWorkflowEnabled(savedWorkflow))
                {
                    await _workflowRuntime.SwitchWorkflowAsync(savedWorkflow, cancellationToken);
                }

                result = new WorkspaceOpenResult(true, workspace);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter leaves cancellation out, so a cancelled open rethrows after the gate is
            // released and raises no WorkspaceOpened. Every other failure becomes a failed result.
            _log.Log("ERROR", "[Workspace] Failed to open " + path + ": " + ex.Message);
            result = new WorkspaceOpenResult(false, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }

        // Raised for failed results too, after the gate is free.
        WorkspaceOpened?.Invoke(result);
        return result;
    }

    /// <summary>Stops the workers, unloads every trigger and closes the stores; no-op without a workspace.</summary>
    public async Task CloseWorkspaceAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        bool closed;
        try
        {
            // Decided inside the gate, so WorkspaceClosed fires only when a workspace was actually
            // closed.
            closed = CurrentWorkspace is not null;
            if (closed) CloseCore();
        }
        finally
        {
            _gate.Release();
        }

        if (closed) WorkspaceClosed?.Invoke();
    }

    /// <summary>
    /// Callers hold the gate and have checked that a workspace is open.
    /// </summary>
    private void CloseCore()
    {
        // Captured first so the log line still has the path after the service manager is told the
        // workspace closed.
        var workspace = CurrentWorkspace!;
        _workers.UnloadAll();
        _eventDispatcher.UnloadAll();
        // An empty trigger list clears the DOM mutation triggers for the closing workspace.
        _domMutationRuntime.ConfigureTriggers([], workspace);
        _workspaceServices.OnWorkspaceClosed();
        _log.Log("INFO", "[Workspace] Closed: " + workspace.RootPath);
    }
}
