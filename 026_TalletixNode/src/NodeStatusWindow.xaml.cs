/*
 * Shows a dashboard of the Node's state and offers buttons that act on browser surfaces and
 * workers. Every refresh reads a fresh snapshot from the status service, and each action button
 * calls its service first and then refreshes. Closing is intercepted: unless dispatcher shutdown
 * has begun, the window is hidden instead of closed, and Exit Node is the path that ends the
 * process.
 */
using System.Windows;

namespace Talletix.Node;

/// <summary>
/// Dashboard for Node identity and Remote Ops status.
/// </summary>
public partial class NodeStatusWindow : Window
{
    private readonly NodeStatusService _status;
    private readonly NodeSettingsService _settings;
    private readonly NodeRuntimeLifecycleService _lifecycle;
    private readonly INodeBrowserSurfaceController _surfaces;
    private readonly NodeControlWindow _controlWindow;

    public NodeStatusWindow(
        NodeStatusService status,
        NodeSettingsService settings,
        NodeRuntimeLifecycleService lifecycle,
        INodeBrowserSurfaceController surfaces,
        NodeControlWindow controlWindow)
    {
        _status = status;
        _settings = settings;
        _lifecycle = lifecycle;
        _surfaces = surfaces;
        _controlWindow = controlWindow;
        // Creates the named text elements that Refresh writes into; the first fill is deferred to
        // Loaded.
        InitializeComponent();
        Loaded += (_, _) => Refresh();
        Closing += (_, e) =>
        {
            // When Application.Current is null the comparison is false, so the window is hidden
            // rather than closed.
            if (System.Windows.Application.Current?.Dispatcher.HasShutdownStarted == true)
                return;

            // Shell taskbar/Alt+Tab close requests keep this diagnostic window
            // in the background with its state intact. Use Exit Node for a real
            // application shutdown.
            e.Cancel = true;
            Hide();
        };
    }

    private void Refresh()
    {
        var snapshot = _status.GetSnapshot();
        // The role is appended only when it has visible text, e.g. name Alpha and role Primary
        // give "Alpha (Primary)", while a blank role leaves "Alpha".
        NodeText.Text = string.IsNullOrWhiteSpace(snapshot.NodeRole)
            ? snapshot.NodeName
            : $"{snapshot.NodeName} ({snapshot.NodeRole})";
        VersionText.Text = snapshot.Version;
        HostText.Text = $"{snapshot.HostMode} on {snapshot.MachineName}";
        StartedText.Text = snapshot.ApplicationStartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        WorkspaceText.Text = snapshot.WorkspacePath ?? "No workspace open";
        WorkflowText.Text = snapshot.ActiveWorkflowName ?? "global";
        // Three states: running shows the listening URL, enabled but not running says it is not
        // listening, and disabled still shows the configured URL in parentheses.
        RemoteOpsText.Text = snapshot.RemoteOpsRunning
            ? "running at " + snapshot.RemoteOpsUrl
            : snapshot.RemoteOpsEnabled ? "enabled, not listening at " + snapshot.RemoteOpsUrl : "disabled (" + snapshot.RemoteOpsUrl + ")";
        // Counts appear only while workers run; when paused, only the leading word changes from
        // started to paused.
        WorkersText.Text = snapshot.WorkersRunning
            ? $"{(snapshot.WorkersPaused ? "paused" : "started")} | pools {snapshot.WorkerPoolCount}, loops {snapshot.ActiveWorkerCount}, in flight {snapshot.InFlightItemCount}, run-one {snapshot.ActiveRunOneCount}"
            : "stopped";
        TasksText.Text = $"{snapshot.RunningTaskCount} running";
        RemoteViewText.Text = $"{snapshot.ActiveRemoteViewSessionCount} active session(s)";
        SurfacesText.Text = snapshot.BrowserSurfacesVisible ? "visible" : "hidden locally";
        // Comes from settings, not the snapshot.
        ObserverText.Text = _settings.GetObserverUrl() ?? "Not configured";
        LastErrorText.Text = snapshot.LastError ?? "None";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
        => Refresh();

    private void Settings_Click(object sender, RoutedEventArgs e)
        => _controlWindow.ShowTab(NodeControlTab.Settings);

    private void CopyRemoteOps_Click(object sender, RoutedEventArgs e)
    {
        var snapshot = _status.GetSnapshot();
        // When Remote Ops is not running the click does nothing and reports nothing.
        if (snapshot.RemoteOpsRunning)
            System.Windows.Clipboard.SetText(snapshot.RemoteOpsUrl);
    }

    private void ShowSurfaces_Click(object sender, RoutedEventArgs e)
    {
        _surfaces.ShowBrowserSurfaces();
        Refresh();
    }

    private void HideSurfaces_Click(object sender, RoutedEventArgs e)
    {
        _surfaces.HideBrowserSurfaces();
        Refresh();
    }

    private void PauseWorkers_Click(object sender, RoutedEventArgs e)
    {
        _lifecycle.PauseWorkers();
        Refresh();
    }

    private void ResumeWorkers_Click(object sender, RoutedEventArgs e)
    {
        _lifecycle.ResumeWorkers();
        Refresh();
    }

    private void StopWorkers_Click(object sender, RoutedEventArgs e)
    {
        _lifecycle.StopWorkers();
        Refresh();
    }

    private async void ExitNode_Click(object sender, RoutedEventArgs e)
    {
        // The runtime is shut down and awaited first, then surfaces are prepared, then the
        // application is shut down; the await resumes on the UI thread, so the later calls run
        // there.
        await _lifecycle.ShutdownAsync();
        _surfaces.PrepareForShutdown();
        System.Windows.Application.Current.Shutdown();
    }
}
