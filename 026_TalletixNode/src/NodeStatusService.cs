/*
 * Gathers a point-in-time status record for the node by querying each injected service afresh on
 * every GetSnapshot call and folding the results into one NodeStatusSnapshot. The class keeps no
 * state of its own beyond these service references, so consecutive snapshots can differ and no
 * call order is required. Worker figures are summed across pools, and the reported error and
 * remote-ops URL are picked by precedence between the hosted API, the activity log and saved
 * settings.
 */
using System.Linq;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Talletix.Scripting;

namespace Talletix.Node;

/// <summary>
/// Read-only aggregator; it calls into the services but never changes them.
/// </summary>
public sealed class NodeStatusService
{
    private readonly ITalletixHostInfoProvider _hostInfo;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly QueueWorkerService _workerService;
    private readonly ScriptTaskManager _taskManager;
    private readonly IHostedApiRuntimeService _hostedApi;
    private readonly IRemoteViewService _remoteView;
    private readonly NodeBrowserSurfaceState _surfaceState;
    private readonly NodeSettingsService _settings;
    private readonly NodeActivityLogService _activity;

    public NodeStatusService(
        ITalletixHostInfoProvider hostInfo,
        WorkspaceServiceManager workspaceServices,
        QueueWorkerService workerService,
        ScriptTaskManager taskManager,
        IHostedApiRuntimeService hostedApi,
        IRemoteViewService remoteView,
        NodeBrowserSurfaceState surfaceState,
        NodeSettingsService settings,
        NodeActivityLogService activity)
    {
        _hostInfo = hostInfo;
        _workspaceServices = workspaceServices;
        _workerService = workerService;
        _taskManager = taskManager;
        _hostedApi = hostedApi;
        _remoteView = remoteView;
        _surfaceState = surfaceState;
        _settings = settings;
        _activity = activity;
    }

    public NodeStatusSnapshot GetSnapshot()
    {
        var host = _hostInfo.Current;
        var workspace = _workspaceServices.CurrentWorkspace;
        // Pool statuses without queue counts; run-one activity is summed separately from each
        // pool's ActiveRunOneCount.
        var workerStatuses = _workerService.GetStatus();
        // Only tasks in the Running state are counted, as the status views label it, not queued
        // or finished ones.
        var runningTasks = _taskManager.GetTasks().Count(task => task.Status == ScriptTaskStatus.Running);
        var remote = _remoteView.GetStatus(null);
        // Settings are loaded again on each snapshot, with nothing cached here.
        var settings = _settings.Load();
        var hostedApi = _hostedApi.GetStatus();
        // A hosted API start error wins; the activity log's last error is used only when
        // LastStartError is null.
        var lastError = hostedApi.LastStartError ?? _activity.LastError;
        // While remote ops is enabled or running, the live hosted API URL is reported; otherwise
        // the configured URL from settings is. For example, enabled false but running true still
        // yields hostedApi.Url.
        var remoteOpsUrl = hostedApi.RemoteOpsEnabled || hostedApi.Running ? hostedApi.Url : settings.RemoteOpsUrl;

        // Degraded is derived solely from lastError being non-blank, and the pool sums come out as
        // zero when no pools are reported.
        return new NodeStatusSnapshot(
            NodeName: settings.NodeName,
            NodeRole: settings.NodeRole,
            MachineName: settings.MachineName,
            Version: host.ApplicationVersion,
            ApplicationStartedAt: host.StartedAt,
            HostMode: host.Mode,
            WorkspaceName: workspace?.Name,
            WorkspacePath: workspace?.RootPath,
            ActiveWorkflowName: _workspaceServices.ActiveWorkflowName,
            RemoteOpsEnabled: hostedApi.RemoteOpsEnabled,
            RemoteOpsRunning: hostedApi.Running,
            RemoteOpsUrl: remoteOpsUrl,
            WorkersRunning: _workerService.IsRunning,
            WorkersPaused: _workerService.IsPaused,
            RunningTaskCount: runningTasks,
            WorkerPoolCount: workerStatuses.Count,
            ActiveWorkerCount: workerStatuses.Sum(status => status.ActiveWorkers),
            ActiveRunOneCount: workerStatuses.Sum(status => status.ActiveRunOneCount),
            InFlightItemCount: workerStatuses.Sum(status => status.InFlightItems),
            ActiveRemoteViewSessionCount: remote.ActiveSessionCount,
            BrowserSurfacesVisible: _surfaceState.IsVisible,
            Degraded: !string.IsNullOrWhiteSpace(lastError),
            LastError: lastError);
    }
}
