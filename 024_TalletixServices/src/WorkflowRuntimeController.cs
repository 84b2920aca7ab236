/*
 * Switches the current workspace's active workflow. It first unloads the previous workflow from
 * the script event dispatcher, queue worker and tool registry. It then loads the named workflow
 * folder's config into each, rebuilds the DOM mutation triggers, saves the choice per workspace in
 * app settings, records it on the workspace services and raises WorkflowSwitched. A blank name
 * deactivates the workflow and leaves only global config. The work runs synchronously, and the
 * returned task is already complete.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services
{
public sealed class WorkflowRuntimeController : IWorkflowRuntimeController, IWorkflowBroker
{
private readonly WorkspaceServiceManager _workspaceServices;
private readonly IScriptEventDispatcher _scriptEventDispatcher;
private readonly IQueueWorkerService _queueWorkerService;
private readonly IWorkspaceToolRegistry _workspaceToolRegistry;
private readonly IDomMutationRuntimeService _domMutationRuntime;
private readonly IConsoleLogger _log;

public WorkflowRuntimeController(
WorkspaceServiceManager workspaceServices,
IScriptEventDispatcher scriptEventDispatcher,
IQueueWorkerService queueWorkerService,
IWorkspaceToolRegistry workspaceToolRegistry,
IDomMutationRuntimeService domMutationRuntime,
IAppSettingsRepository appSettings,
IConsoleLogger log)
{
_workspaceServices = workspaceServices;
_scriptEventDispatcher = scriptEventDispatcher;
_queueWorkerService = queueWorkerService;
_workspaceToolRegistry = workspaceToolRegistry;
_domMutationRuntime = domMutationRuntime;
_appSettings = appSettings;
_log = log;
}

private readonly IAppSettingsRepository _appSettings;
public string ActiveWorkflowName => _workspaceServices.ActiveWorkflowName;

public event Action<WorkflowSwitchResult> WorkflowSwitched;

public Task<WorkflowSwitchResult> SwitchWorkflowAsync(string workflowName, CancellationToken cancellationToken = default)
{
// Cancellation is checked only here, so once unloading begins the switch runs to the end.
cancellationToken.ThrowIfCancellationRequested();
var workspace = _workspaceServices.CurrentWorkspace;
if (workspace == null)
{
// With no workspace, nothing is unloaded and no event fires, and the failure is returned in the
// result instead of thrown.
return Task.FromResult(new WorkflowSwitchResult(false, null, null, null, "No workspace is open."));
}

// Unloading comes before the name check, so a blank name still clears the previous workflow.
_scriptEventDispatcher.UnloadWorkflow();
_queueWorkerService.UnloadWorkflow();
_workspaceToolRegistry.UnloadWorkflow();

var folderPath = string.IsNullOrWhiteSpace(workflowName)
? null
: Path.Combine(workspace.WorkflowsPath, workflowName);

if (folderPath != null)
{
_scriptEventDispatcher.LoadWorkflowConfig(folderPath);
_queueWorkerService.LoadWorkflowConfig(folderPath, workspace);
_workspaceToolRegistry.LoadWorkflowConfig(folderPath);
_log.Log("info", "[Workflow] Activated: " + workflowName);
}
else
{
_log.Log("info", "[Workflow] Deactivated (global only)");
}

// This runs in both branches, so the DOM mutation triggers follow the dispatcher's state after
// either loading or only unloading.
_domMutationRuntime.ConfigureTriggers(_scriptEventDispatcher.GetDomMutationTriggers(null), workspace);
// The key is per workspace: for a workspace named "Main" it is "ActiveWorkflow:Main", and a null
// workflow name is stored as "".
_appSettings.Set("ActiveWorkflow:" + workspace.Name, workflowName ?? "");

_workspaceServices.SetActiveWorkflow(workflowName);

var result = new WorkflowSwitchResult(true, workspace, workflowName, folderPath, null);
// Subscribers get the result before the caller does.
WorkflowSwitched?.Invoke(result);
return Task.FromResult(result);
}
}
}
