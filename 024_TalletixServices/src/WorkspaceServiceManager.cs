/*
 * Opens a fixed set of per-workspace stores under the workspace root, exposes them as the current
 * services, and releases them on close or dispose. ActivateWorkspace disposes whatever was open,
 * then builds each service through the factory in its own try block, so one failure leaves only
 * that service null while the rest still open. It then loads the ledger display config, reloads
 * tool config, raises WorkspaceServicesChanged and, when announcing, publishes a workspace-opened
 * event. The reload methods rebuild ledger validation or display config for the workspace already
 * open. Workflow switch and refresh requests are only relayed to subscribers, while
 * SetActiveWorkflow records the name and broadcasts it locally and on the bus.
 */
using System;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services
{
    /// <summary>
    /// Manages the lifecycle of workspace-scoped services: the script store, queue, search index,
    /// workflow ledger, captured results and operations databases, plus the active workflow.
    /// </summary>
    public class WorkspaceServiceManager : IWorkspaceRuntimeContext, IMcpWorkspaceServices, IDisposable
    {
        private readonly WorkspaceToolRegistry? _toolRegistry;
        private readonly IWorkspaceServiceFactory _factory;
        private readonly StrategyRegistry? _strategyRegistry;
        private readonly IConsoleLogger? _log;
        private readonly IOperationalEventBus? _operationalEvents;
        private IScriptStoreRepository? _store;
        private IScriptQueueRepository? _queue;
        private IWorkflowLedgerRepository? _workflowLedger;
        private ICapturedResultRepository? _capturedResults;
        private IOperationsRepository? _operations;

        public WorkspaceServiceManager(
            WorkspaceToolRegistry? toolRegistry = null,
            IWorkspaceServiceFactory? factory = null,
            StrategyRegistry? strategyRegistry = null,
            IConsoleLogger? log = null,
            IOperationalEventBus? operationalEvents = null)
        {
            _toolRegistry = toolRegistry;
            // With no factory supplied, a default WorkspaceServiceFactory is built from the same
            // strategy registry and event bus, so _factory is never null.
            _factory = factory ?? new WorkspaceServiceFactory(strategyRegistry, operationalEvents);
            _strategyRegistry = strategyRegistry;
            _log = log;
            _operationalEvents = operationalEvents;
        }

        public Workspace? CurrentWorkspace { get; private set; }
        public IScriptStoreRepository? Store => _store;
        public IScriptQueueRepository? Queue => _queue;
        public ISearchIndexService? Search { get; private set; }
        public IWorkflowLedgerRepository? WorkflowLedger => _workflowLedger;
        public ICapturedResultRepository? CapturedResults => _capturedResults;
        public IOperationsRepository? Operations => _operations;
        public string? ActiveWorkflowName { get; private set; }

        /// <summary>
        /// Starts as Empty and is reset to Empty on close or on a failed load, so readers never see
        /// null here.
        /// </summary>
        public IWorkflowLedgerDisplayConfigProvider WorkflowLedgerDisplayConfig { get; private set; } = WorkflowLedgerDisplayConfigProvider.Empty;

        public event Action? WorkspaceServicesChanged;
        public event Action<string>? WorkflowSwitchRequested;
        public event Action<string?>? ActiveWorkflowChanged;
        public event Action? WorkflowRefreshRequested;

        /// <summary>
        /// Passing announce true is what makes this path publish a WorkspaceOpenedEvent, unlike the
        /// ephemeral variant below.
        /// </summary>
        public void OnWorkspaceChanged(Workspace workspace) => ActivateWorkspace(workspace, announce: true);

        /// <summary>
        /// Opens the stores of a workspace that is not the host's own (an enterprise lease's run
        /// folder) the same way, but announces no workspace open on the operational event bus.
        /// </summary>
        public void OnEphemeralWorkspaceChanged(Workspace workspace) => ActivateWorkspace(workspace, announce: false);

        private void ActivateWorkspace(Workspace workspace, bool announce)
        {
            // The new workspace is recorded before any store is replaced, so during activation
            // CurrentWorkspace already points at it while the store fields still hold the
            // previous, soon-disposed services.
            CurrentWorkspace = workspace;
            
            // Release the previous workspace's services
            (_store as IDisposable)?.Dispose();
            (_queue as IDisposable)?.Dispose();
            (_workflowLedger as IDisposable)?.Dispose();
            (_capturedResults as IDisposable)?.Dispose();
            (_operations as IDisposable)?.Dispose();
            (Search as IDisposable)?.Dispose();

            // Handle Store Transition
            try
            {
                // For a RootPath of "/w/a" this gives "/w/a/store.db"; every store below sits
                // directly under the same root.
                string dbPath = System.IO.Path.Combine(workspace.RootPath, "store.db");
                _store = _factory.CreateStore(dbPath);
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open store.db: " + ex.Message);
                // The explicit null matters: when CreateStore throws no assignment happens, so
                // without this the field would keep the previous workspace's already disposed
                // repository.
                _store = null;
            }

            try
            {
                _queue = _factory.CreateQueue(System.IO.Path.Combine(workspace.RootPath, "queue.db"));
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open queue.db: " + ex.Message);
                _queue = null;
            }

            try
            {
                Search = _factory.CreateSearch(System.IO.Path.Combine(workspace.RootPath, "search-index"));
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open search index: " + ex.Message);
                Search = null;
            }

            try
            {
                // The transition validator is loaded from the workspace first and handed to the
                // ledger; a failure in either the schema load or the ledger open leaves the ledger
                // null.
                IWorkflowLedgerTransitionValidator validator = WorkflowLedgerSchemaLoader.Load(workspace, _log);
                _workflowLedger = _factory.CreateWorkflowLedger(System.IO.Path.Combine(workspace.RootPath, "workflow-ledger.db"), validator);
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open workflow-ledger.db: " + ex.Message);
                _workflowLedger = null;
            }

            try
            {
                _capturedResults = _factory.CreateCapturedResults(System.IO.Path.Combine(workspace.RootPath, "captured-results.db"));
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open captured-results.db: " + ex.Message);
                _capturedResults = null;
            }

            try
            {
                _operations = _factory.CreateOperations(System.IO.Path.Combine(workspace.RootPath, "operations.db"));
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to open operations.db: " + ex.Message);
                _operations = null;
            }

            try
            {
                // Display config is loaded independently of the ledger, so it can succeed even
                // when workflow-ledger.db failed to open.
                WorkflowLedgerDisplayConfig = WorkflowLedgerDisplayConfigLoader.Load(workspace, _log);
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to load workflow ledger display config: " + ex.Message);
                WorkflowLedgerDisplayConfig = WorkflowLedgerDisplayConfigProvider.Empty;
            }

            // Handle Tool Transition
            _toolRegistry?.LoadConfig(workspace);
            
            // Raised after every service has been replaced, including those left null by failures,
            // so subscribers must check each property for null.
            WorkspaceServicesChanged?.Invoke();
            if (announce)
                _operationalEvents?.Publish(new WorkspaceOpenedEvent(DateTimeOffset.UtcNow, workspace.Name, workspace.RootPath));
        }

        /// <summary>
        /// Unlike Dispose, closing also nulls every field, clears the active workflow, unloads
        /// tools, unregisters strategies and notifies listeners.
        /// </summary>
        public void OnWorkspaceClosed()
        {
            CurrentWorkspace = null;
            ActiveWorkflowName = null;
            
            // Clean up Store
            (_store as IDisposable)?.Dispose();
            _store = null;

            (_queue as IDisposable)?.Dispose();
            _queue = null;

            (_workflowLedger as IDisposable)?.Dispose();
            _workflowLedger = null;

            (_capturedResults as IDisposable)?.Dispose();
            _capturedResults = null;

            (_operations as IDisposable)?.Dispose();
            _operations = null;

            WorkflowLedgerDisplayConfig = WorkflowLedgerDisplayConfigProvider.Empty;

            (Search as IDisposable)?.Dispose();
            Search = null;

            // Clean up Tools
            _toolRegistry?.UnloadAll();
            // Every registered strategy name is unregistered; with no registry the empty
            // collection makes the loop do nothing.
            foreach (var name in _strategyRegistry?.Names ?? []) _strategyRegistry!.Unregister(name);

            WorkspaceServicesChanged?.Invoke();
            // Listeners and the bus both receive a null active workflow, and the close event is
            // always published, whereas opening announces only on the non-ephemeral path.
            ActiveWorkflowChanged?.Invoke(null);
            _operationalEvents?.Publish(new WorkspaceClosedEvent(DateTimeOffset.UtcNow));
            _operationalEvents?.Publish(new ActiveWorkflowChangedEvent(DateTimeOffset.UtcNow, null));
        }

        public void SetActiveWorkflow(string name)
        {
            // The name is not checked against the ledger or against whether a workspace is open;
            // it is stored and broadcast as given.
            ActiveWorkflowName = name;
            ActiveWorkflowChanged?.Invoke(name);
            _operationalEvents?.Publish(new ActiveWorkflowChangedEvent(DateTimeOffset.UtcNow, name));
        }

        public void ReloadWorkflowLedgerSchema()
        {
            // Requires an open workspace and throws InvalidOperationException otherwise.
            Workspace workspace = CurrentWorkspace ?? throw new InvalidOperationException("No workspace is open.");
            try
            {
                IWorkflowLedgerTransitionValidator validator = WorkflowLedgerSchemaLoader.Load(workspace, _log);
                // If the ledger failed to open during activation it is created now with the fresh
                // validator; an existing ledger only swaps its validator without being reopened.
                if (_workflowLedger == null)
                {
                    _workflowLedger = _factory.CreateWorkflowLedger(System.IO.Path.Combine(workspace.RootPath, "workflow-ledger.db"), validator);
                }
                else
                {
                    _workflowLedger.ReloadTransitionValidator(validator);
                }
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to reload workflow ledger schema: " + ex.Message);
                // Errors are logged and rethrown so the caller sees them, and
                // WorkspaceServicesChanged is then not raised.
                throw;
            }

            WorkspaceServicesChanged?.Invoke();
        }

        public void ReloadWorkflowLedgerDisplayConfig()
        {
            Workspace workspace = CurrentWorkspace ?? throw new InvalidOperationException("No workspace is open.");
            try
            {
                WorkflowLedgerDisplayConfig = WorkflowLedgerDisplayConfigLoader.Load(workspace, _log);
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "Failed to reload workflow ledger display config: " + ex.Message);
                // The previous config is dropped before rethrowing, so after a failed reload
                // readers see Empty rather than the old settings.
                WorkflowLedgerDisplayConfig = WorkflowLedgerDisplayConfigProvider.Empty;
                throw;
            }

            WorkspaceServicesChanged?.Invoke();
        }

        public void RequestWorkflowSwitch(string name)
        {
            // No state changes here; the request is only relayed, and with no subscribers it is
            // dropped.
            WorkflowSwitchRequested?.Invoke(name);
        }

        public void RequestWorkflowRefresh()
        {
            WorkflowRefreshRequested?.Invoke();
        }

        /// <summary>
        /// Releases the current services but leaves the fields set, raises no events and does not
        /// touch tools or strategies.
        /// </summary>
        public void Dispose()
        {
            (_store as IDisposable)?.Dispose();
            (_queue as IDisposable)?.Dispose();
            (_workflowLedger as IDisposable)?.Dispose();
            (_capturedResults as IDisposable)?.Dispose();
            (_operations as IDisposable)?.Dispose();
            (Search as IDisposable)?.Dispose();
        }
    }
}
