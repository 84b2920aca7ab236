/*
 * Builds and owns the Node's notification-area icon and a context menu that mirrors the status
 * window's actions. Start creates the icon once; each time the menu opens, the tooltip and the
 * enabled or visible state of several items are recomputed from a fresh status snapshot and the
 * saved observer URL. Actions that touch WPF windows, browser surfaces or the clipboard are
 * marshalled onto the WPF application's dispatcher, and most failures are written to the activity
 * log instead of being thrown. Dispose hides and releases the icon.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace Talletix.Node;

/// <summary>
/// Creates the Node's desktop tray shell.
/// </summary>
public sealed class NodeTrayService : IDisposable
{
    private readonly IServiceProvider _services;
    private readonly NodeStatusService _status;
    private readonly NodeSettingsService _settings;
    private readonly NodeRuntimeLifecycleService _lifecycle;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// Null until Start runs and again after Dispose; Start uses it to detect a repeated call.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    /// <summary>
    /// These four items are kept so RefreshTooltip can toggle them when the menu opens.
    /// </summary>
    private ToolStripItem? _openRemoteOpsItem;
    private ToolStripItem? _copyRemoteOpsItem;
    private ToolStripItem? _openObserverItem;
    private ToolStripItem? _openWorkspaceItem;
    private bool _disposed;

    public NodeTrayService(
        IServiceProvider services,
        NodeStatusService status,
        NodeSettingsService settings,
        NodeRuntimeLifecycleService lifecycle,
        NodeActivityLogService activity)
    {
        _services = services;
        _status = status;
        _settings = settings;
        _lifecycle = lifecycle;
        _activity = activity;
    }

    public void Start()
    {
        if (_notifyIcon is not null)
            return;

        var menu = new ContextMenuStrip();
        // Menu state is recomputed on every open rather than polled, so it is current only at the
        // moment the menu is shown.
        menu.Opening += (_, _) => RefreshTooltip();
        menu.Items.Add("Show Status", null, (_, _) => ShowControl(NodeControlTab.Status));
        menu.Items.Add("Settings", null, (_, _) => ShowControl(NodeControlTab.Settings));
        menu.Items.Add("Show Activity Log", null, (_, _) => ShowControl(NodeControlTab.Activity));
        _openRemoteOpsItem = menu.Items.Add("Open Remote Ops URL", null, (_, _) => OpenRemoteOpsUrl());
        _copyRemoteOpsItem = menu.Items.Add("Copy Remote Ops URL", null, (_, _) => CopyRemoteOpsUrl());
        _openObserverItem = menu.Items.Add("Open Observer", null, (_, _) => OpenObserver());
        _openWorkspaceItem = menu.Items.Add("Open Workspace Folder", null, (_, _) => OpenWorkspaceFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Show Browser Surfaces", null, (_, _) => ShowBrowserSurfaces());
        menu.Items.Add("Hide Browser Surfaces", null, (_, _) => HideBrowserSurfaces());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Pause Workers", null, (_, _) => RunLifecycleAction(_lifecycle.PauseWorkers));
        menu.Items.Add("Resume Workers", null, (_, _) => RunLifecycleAction(_lifecycle.ResumeWorkers));
        menu.Items.Add("Stop Workers", null, (_, _) => RunLifecycleAction(_lifecycle.StopWorkers));
        menu.Items.Add(new ToolStripSeparator());
        // The handler is an async lambda, so the click returns while shutdown is still being
        // awaited.
        menu.Items.Add("Exit Node", null, async (_, _) => await ExitAsync());

        // This tooltip reflects the snapshot at start-up; it is rebuilt on each menu open.
        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = BuildTooltip(),
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowControl(NodeControlTab.Status);
        _activity.Info("Tray shell ready.", "Node");
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        if (_notifyIcon is not null)
        {
            // Hidden before disposal, then cleared so the field no longer points at a released
            // icon.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
    }

    private void ShowControl(NodeControlTab tab)
    {
        // The control window is resolved from the service provider on every call and shown on the
        // WPF dispatcher thread, which owns WPF windows.
        System.Windows.Application.Current.Dispatcher.Invoke(() => ((NodeControlWindow)_services.GetService(typeof(NodeControlWindow))!).ShowTab(tab));
    }

    private void ShowBrowserSurfaces()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() => ((INodeBrowserSurfaceController)_services.GetService(typeof(INodeBrowserSurfaceController))!).ShowBrowserSurfaces());
    }

    private void HideBrowserSurfaces()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() => ((INodeBrowserSurfaceController)_services.GetService(typeof(INodeBrowserSurfaceController))!).HideBrowserSurfaces());
    }

    private void CopyRemoteOpsUrl()
    {
        // Runs wholly on the dispatcher thread, which the WPF clipboard needs; a busy clipboard
        // raises ExternalException, which is logged as a warning instead of escaping the menu
        // handler.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var snapshot = _status.GetSnapshot();
            if (snapshot.RemoteOpsRunning)
            {
                try
                {
                    System.Windows.Clipboard.SetText(snapshot.RemoteOpsUrl);
                }
                catch (System.Runtime.InteropServices.ExternalException ex)
                {
                    _activity.Warn("Remote Ops URL was not copied because the clipboard is unavailable: " + ex.Message, "Node");
                }
            }
            else
                _activity.Warn("Remote Ops URL was not copied because Remote Ops is not running.", "Node");
        });
    }

    private void OpenRemoteOpsUrl()
    {
        // The item is disabled when Remote Ops is down at menu open, but the state can change
        // before the click, so it is checked again here.
        var snapshot = _status.GetSnapshot();
        if (!snapshot.RemoteOpsRunning)
        {
            _activity.Warn("Remote Ops URL was not opened because Remote Ops is not running.", "Node");
            return;
        }

        try
        {
            OpenUrl(snapshot.RemoteOpsUrl, "Remote Ops");
        }
        catch (Exception ex)
        {
            _activity.Error("Failed to open Remote Ops URL: " + ex.Message, "Node");
        }
    }

    private void OpenObserver()
    {
        var url = _settings.GetObserverUrl();
        // A blank observer URL is ignored without a log entry; RefreshTooltip hides this item in
        // that case.
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            OpenUrl(url, "Observer");
        }
        catch (Exception ex)
        {
            _activity.Error("Failed to open observer: " + ex.Message, "Node");
        }
    }

    private void OpenWorkspaceFolder()
    {
        var snapshot = _status.GetSnapshot();
        // Requires both a non-blank path and an existing directory, the same test RefreshTooltip
        // uses to enable the item.
        if (string.IsNullOrWhiteSpace(snapshot.WorkspacePath) || !Directory.Exists(snapshot.WorkspacePath))
        {
            _activity.Warn("Workspace folder was not opened because no workspace is loaded.", "Node");
            return;
        }

        try
        {
            // Shell execution opens the folder with the system's default handler, normally the
            // file explorer.
            Process.Start(new ProcessStartInfo
            {
                FileName = snapshot.WorkspacePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _activity.Error("Failed to open workspace folder: " + ex.Message, "Node");
        }
    }

    /// <summary>
    /// Runs a worker action and logs only the exception message, so a failure shows in the activity
    /// log instead of reaching the menu event.
    /// </summary>
    private void RunLifecycleAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _activity.Error(ex.Message, "Node");
        }
    }

    private async Task ExitAsync()
    {
        // The runtime shutdown completes before the dispatcher work runs; surfaces are prepared
        // and the application shut down on the WPF thread, and a missing surface controller is
        // skipped by the null-conditional call.
        await _lifecycle.ShutdownAsync();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ((INodeBrowserSurfaceController?)_services.GetService(typeof(INodeBrowserSurfaceController)))?.PrepareForShutdown();
            System.Windows.Application.Current.Shutdown();
        });
    }

    private void RefreshTooltip()
    {
        if (_notifyIcon is not null)
            _notifyIcon.Text = BuildTooltip();

        var snapshot = _status.GetSnapshot();
        if (_openRemoteOpsItem is not null)
            _openRemoteOpsItem.Enabled = snapshot.RemoteOpsRunning;
        if (_copyRemoteOpsItem is not null)
            _copyRemoteOpsItem.Enabled = snapshot.RemoteOpsRunning;
        if (_openObserverItem is not null)
            _openObserverItem.Visible = !string.IsNullOrWhiteSpace(_settings.GetObserverUrl());
        if (_openWorkspaceItem is not null)
            _openWorkspaceItem.Enabled = !string.IsNullOrWhiteSpace(snapshot.WorkspacePath) && Directory.Exists(snapshot.WorkspacePath);
    }

    private static void OpenUrl(string url, string name)
    {
        // Throws for a blank URL so callers record it through their catch blocks; shell execution
        // hands the URL to the system's default handler, normally a browser.
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException(name + " URL is not configured.");

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private string BuildTooltip()
    {
        var snapshot = _status.GetSnapshot();
        // Stopped takes precedence; paused is reported only while workers are running.
        var workerState = snapshot.WorkersRunning
            ? snapshot.WorkersPaused ? "workers paused" : "workers running"
            : "workers stopped";
        var workspace = snapshot.WorkspaceName ?? "no workspace";
        var tooltip = $"Talletix Node {snapshot.Version} - {workspace} - {workerState}";
        // Longer texts are cut, not rejected: a 70-character tooltip keeps its first 63
        // characters, losing the end of the worker state.
        return tooltip.Length <= 63 ? tooltip : tooltip[..63];
    }
}
