/*
 * Pauses, resumes and stops the node's queue workers and runs a one-time ordered shutdown. The
 * worker controls pass straight to the queue worker service. ShutdownAsync stops remote view
 * sessions, then workers, script tasks, the hosted API and browser tabs, and closes the workspace
 * last, logging progress to the activity log.
 */
using System.Threading;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.Services.RemoteView;

namespace Talletix.Node;

public sealed class NodeRuntimeLifecycleService
{
    private readonly QueueWorkerService _workers;
    private readonly ScriptTaskManager _tasks;
    private readonly IHostedApiRuntimeService _hostedApi;
    private readonly IBrowserTabManager _tabs;
    private readonly IWorkspaceRuntimeController _workspaceRuntime;
    private readonly IRemoteViewService _remoteView;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// Shutdown flag: 0 until ShutdownAsync first runs, then 1 for good; it is an int so
    /// Interlocked can swap it atomically.
    /// </summary>
    private int _shutdownStarted;

    public NodeRuntimeLifecycleService(
        QueueWorkerService workers,
        ScriptTaskManager tasks,
        IHostedApiRuntimeService hostedApi,
        IBrowserTabManager tabs,
        IWorkspaceRuntimeController workspaceRuntime,
        IRemoteViewService remoteView,
        NodeActivityLogService activity)
    {
        _workers = workers;
        _tasks = tasks;
        _hostedApi = hostedApi;
        _tabs = tabs;
        _workspaceRuntime = workspaceRuntime;
        _remoteView = remoteView;
        _activity = activity;
    }

    public void PauseWorkers() => _workers.Pause();

    public void ResumeWorkers() => _workers.Resume();

    public void StopWorkers()
    {
        _workers.Stop();
        // The info entry is written only when IsRunning reads false after Stop returns.
        if (!_workers.IsRunning)
        {
            _activity.Info("No worker pools are running.", "Workers");
        }
    }

    public async Task ShutdownAsync()
    {
        // Only the first caller swaps 0 to 1 and goes on; every later or concurrent call returns
        // at once, even while the first is still running.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 1)
        {
            return;
        }

        _activity.Info("Node shutdown requested.", "Node");
        try
        {
            // Copies the sessions into a list first. Because one try wraps the whole loop, a
            // failing StopAsync skips the remaining sessions and moves on to the workers.
            var sessions = _remoteView.GetStatus().Sessions.ToList();
            foreach (var session in sessions)
            {
                await _remoteView.StopAsync(session.SessionId, "node shutting down", CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            _activity.Warn("Remote view shutdown issue: " + ex.Message, "Node");
        }

        try
        {
            // Each step has its own try/catch, so a failure becomes a warning and the next step
            // still runs.
            _workers.Stop();
        }
        catch (Exception ex)
        {
            _activity.Warn("Worker shutdown issue: " + ex.Message, "Node");
        }

        try
        {
            _tasks.StopAll();
        }
        catch (Exception ex)
        {
            _activity.Warn("Script shutdown issue: " + ex.Message, "Node");
        }

        try
        {
            await _hostedApi.StopAsync();
        }
        catch (Exception ex)
        {
            _activity.Warn("Remote Ops shutdown issue: " + ex.Message, "Node");
        }

        try
        {
            _tabs.CloseAllTabsNoCreate();
        }
        catch (Exception ex)
        {
            _activity.Warn("Browser tab shutdown issue: " + ex.Message, "Node");
        }

        try
        {
            await _workspaceRuntime.CloseWorkspaceAsync();
        }
        catch (Exception ex)
        {
            _activity.Warn("Workspace shutdown issue: " + ex.Message, "Node");
        }

        _activity.Info("Node shutdown complete.", "Node");
    }
}
