/*
 * Shows the host's local status in a WPF window and offers Exit Node and Show Browser, plus start
 * and stop commands for the discovery worker in discovery mode. A background DispatcherTimer
 * redraws the window every two seconds. It reads snapshots from the heartbeat, workspace revision
 * cache, lease runner and telemetry services, or from the discovery runner alone when browser
 * discovery is enabled. The exit and browser actions are each injected once after construction.
 * Once an exit action exists, closing the window only minimizes it until PrepareForShutdown allows
 * a real close. Command flags keep button states consistent across the async handlers, and an exit
 * request disables the browser and discovery commands for good.
 */
using System.Windows;
using System.Windows.Threading;

namespace Talletix.Enterprise.Node;

/// <summary>Presents the local status of the enterprise host using bounded warm Server/Node telemetry signals.</summary>
public partial class EnterpriseNodeStatusWindow : Window
{
    private readonly EnterpriseNodeLaunchOptions _options;
    private readonly NodeEnterpriseHeartbeatService _heartbeat;
    private readonly NodeEnterpriseWorkspaceRevisionCacheService _workspaceRevisionCache;
    private readonly NodeEnterpriseLeaseRunnerService _runner;
    private readonly NodeEnterpriseExecutionTelemetryService _telemetry;
    private readonly DispatcherTimer _timer;
    private readonly NodeEnterpriseDiscoveryRunnerService _discovery;
    /// <summary>
    /// True while a discovery start or stop is awaited. It blocks a second command and disables
    /// both discovery buttons.
    /// </summary>
    private bool _discoveryCommandPending;
    /// <summary>
    /// True while the exit action is awaited, and reset on failure so Exit Node can be retried.
    /// </summary>
    private bool _exitPending;
    /// <summary>
    /// Set by the first Exit Node click and never cleared, even if the exit fails, so the browser
    /// and discovery commands stay off from then on.
    /// </summary>
    private bool _exitRequested;
    private Func<Task>? _exitHost;
    private Action? _showBrowser;
    /// <summary>
    /// Set by PrepareForShutdown. Until then, OnClosing turns a close into a minimize once an exit
    /// action exists.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// May be called only once, and a second call throws. The button is enabled only if no exit has
    /// been requested yet.
    /// </summary>
    internal void ConfigureBrowserControl(Action showBrowser)
    {
        ArgumentNullException.ThrowIfNull(showBrowser);
        if (_showBrowser is not null)
        {
            throw new InvalidOperationException("The browser action is already configured.");
        }

        _showBrowser = showBrowser;
        ShowBrowserButton.IsEnabled = !_exitRequested;
    }

    internal void PrepareForShutdown() => _allowClose = true;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // With no exit action configured, the close goes ahead. Once one is set, the close is
        // cancelled and the window is minimized with a taskbar entry so it can be restored.
        if (_exitHost is not null && !_allowClose)
        {
            e.Cancel = true;
            ShowInTaskbar = true;
            WindowState = WindowState.Minimized;
        }
    }

    private void ShowBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (_showBrowser is null || _exitRequested)
        {
            return;
        }

        try
        {
            // Any exception from the browser action is caught and shown in the window instead of
            // escaping the click handler.
            _showBrowser();
        }
        catch
        {
            HostCommandText.Text = "The browser window could not be shown. The worker and its retained work are unchanged.";
        }
    }

    /// <summary>
    /// One-time, like ConfigureBrowserControl; a second call throws, and the first enables Exit
    /// Node.
    /// </summary>
    internal void ConfigureExit(Func<Task> exitHost)
    {
        ArgumentNullException.ThrowIfNull(exitHost);
        if (_exitHost is not null)
        {
            throw new InvalidOperationException("The host exit action is already configured.");
        }

        _exitHost = exitHost;
        ExitNodeButton.IsEnabled = true;
    }

    private async void ExitNode_Click(object sender, RoutedEventArgs e)
    {
        if (_exitPending || _exitHost is null)
        {
            return;
        }

        // Both flags are set before the first await, so a second click during the exit is ignored.
        // The Refresh that follows already disables Show Browser.
        _exitRequested = true;
        _exitPending = true;
        ExitNodeButton.IsEnabled = false;
        HostCommandText.Text = "Stopping the host and retaining unfinished work.";
        Refresh();
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the catch block needs in order
            // to update controls. On success the window is left as it is.
            await _exitHost().ConfigureAwait(true);
        }
        catch
        {
            // _exitRequested stays true, so only Exit Node becomes usable again.
            _exitPending = false;
            ExitNodeButton.IsEnabled = true;
            HostCommandText.Text = "The host could not finish stopping. Retained work remains available; retry Exit Node.";
            Refresh();
        }
    }

    public EnterpriseNodeStatusWindow(
        EnterpriseNodeLaunchOptions options,
        NodeEnterpriseHeartbeatService heartbeat,
        NodeEnterpriseWorkspaceRevisionCacheService workspaceRevisionCache,
        NodeEnterpriseLeaseRunnerService runner,
        NodeEnterpriseExecutionTelemetryService telemetry,
        NodeEnterpriseDiscoveryRunnerService discovery)
    {
        InitializeComponent();
        _options = options;
        _heartbeat = heartbeat;
        _workspaceRevisionCache = workspaceRevisionCache;
        _runner = runner;
        _telemetry = telemetry;
        _discovery = discovery;
        if (options.EnterpriseBrowserDiscoveryEnabled)
        {
            Width = 760;
            Height = 640;
            MinWidth = 640;
            MinHeight = 480;
            StatusHeading.Text = "Browser discovery";
            StatusSubtitle.Text = $"Instance {options.EnterpriseInstanceName} · tenant {options.EnterpriseTenantId}";
            CertificationStatus.Visibility = Visibility.Collapsed;
            DiscoveryStatus.Visibility = Visibility.Visible;
            StartDiscoveryButton.Visibility = StopDiscoveryButton.Visibility = Visibility.Visible;
        }
        // Ticks at Background priority run on this window's Dispatcher, which is the UI thread.
        // The timer starts on Loaded after one immediate Refresh and stops on Closed.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Refresh(), Dispatcher);
        Closed += (_, _) => _timer.Stop();
        Loaded += (_, _) =>
        {
            Refresh();
            _timer.Start();
        };
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Recomputed on every refresh so the Show Browser state follows both configuration and
        // exit requests.
        ShowBrowserButton.IsEnabled = _showBrowser is not null && !_exitRequested;
        if (_options.EnterpriseBrowserDiscoveryEnabled)
        {
            RefreshDiscovery();
            return;
        }

        // Each snapshot is read fresh on every refresh; nothing is kept between ticks.
        var heartbeat = _heartbeat.GetSnapshot();
        var workspaceRevisionCache = _workspaceRevisionCache.GetSnapshot();
        var runner = _runner.GetSnapshot();
        var executionTelemetry = _telemetry.GetSnapshot();
        ControlPlaneText.Text = heartbeat.Connected
            ? "Connected; server state " + (heartbeat.RecordedState ?? "unknown") + "."
            : "Disconnected" + FailureSuffix(heartbeat.LastFailureCode);
        BundleText.Text = workspaceRevisionCache.Ready
            ? $"Ready; {workspaceRevisionCache.TrustedKeyCount} trusted workspace-revision key(s)."
            : "Not ready" + FailureSuffix(workspaceRevisionCache.LastFailureCode);
        // State precedence is suspended, then accepting, then draining. For example, family F with
        // 2 of 4 leases active, 1 pending, 0 recoverable, accepting and no failure reads "F; 2/4
        // active; 1 pending completion(s), 0 recoverable; accepting claims."
        RunnerText.Text = runner.Enabled
            ? $"{runner.ExecutionFamily}; {runner.ActiveLeaseCount}/{runner.LeaseCapacity} active; {runner.PendingCompletionCount} pending completion(s), {runner.RecoverableCompletionCount} recoverable; " +
                (runner.Suspended ? "suspended" : runner.Accepting ? "accepting claims" : runner.Draining ? "draining" : "not accepting claims") +
                FailureSuffix(runner.LastFailureCode)
            : "Disabled by launch configuration.";
        TelemetryText.Text = !executionTelemetry.Enabled
            ? "Disabled because no execution family is enabled."
            : $"{(executionTelemetry.Running ? "Running" : "Stopped")}; {executionTelemetry.BufferedBatchCount} buffered batch(es){FailureSuffix(executionTelemetry.LastFailureCode)}";
        TenantText.Text = _options.EnterpriseTenantId;
    }

    /// <summary>
    /// Both handlers are async void, but ChangeDiscoveryAsync catches failures from the discovery
    /// call itself.
    /// </summary>
    private async void StartDiscovery_Click(object sender, RoutedEventArgs e) => await ChangeDiscoveryAsync(true);
    private async void StopDiscovery_Click(object sender, RoutedEventArgs e) => await ChangeDiscoveryAsync(false);

    /// <summary>
    /// Calls the discovery runner directly, separately from the lifecycle service. The request is
    /// ignored while another command is pending or after an exit request.
    /// </summary>
    private async Task ChangeDiscoveryAsync(bool start)
    {
        if (_discoveryCommandPending || _exitRequested)
        {
            return;
        }

        // Setting the flag and refreshing before the await keeps both discovery buttons disabled
        // for the whole command. The finally block always clears the flag and redraws, even after
        // a failure.
        _discoveryCommandPending = true;
        DiscoveryCommandText.Text = string.Empty;
        Refresh();
        try
        {
            if (start)
            {
                await _discovery.StartAsync().ConfigureAwait(true);
            }
            else
            {
                await _discovery.StopAsync().ConfigureAwait(true);
            }
        }
        catch
        {
            DiscoveryCommandText.Text = "The worker command could not finish. Retained work remains available for recovery.";
        }
        finally
        {
            _discoveryCommandPending = false;
            Refresh();
        }
    }

    private void RefreshDiscovery()
    {
        var snapshot = _discovery.GetSnapshot();
        // Worker state precedence is stopping, suspended, running, then stopped. The outcome
        // sentence follows, and then the failure code as a review reason when one is present.
        DiscoveryWorkerText.Text = (snapshot.Stopping
                ? "Stopping; retaining the original attempt."
                : snapshot.Suspended
                    ? "Stopped for review."
                    : snapshot.Running
                        ? "Running."
                        : "Stopped.") + " " +
            OutcomeText(snapshot.Outcome) +
            (snapshot.FailureCode is null ? string.Empty : " Review reason: " + snapshot.FailureCode + ".");
        // Any phase not listed, including null, falls back to the review message.
        DiscoveryCustodyText.Text = snapshot.Custody.Phase switch
        {
            "unread" => "Local custody has not been verified in this process.",
            "empty" => "No pending attempt at the last verified read.",
            "acquired" => "The original grant is retained; source preparation or authorization is pending.",
            "invoking" => "Invocation intent is retained; execution or interruption must be reconciled.",
            "staged" => "The complete result is retained; delivery is pending.",
            "accepted" => "Enterprise accepted the result; downstream completion is still pending.",
            "failure-pending" => "The original failure decision is retained; its response remains unresolved.",
            "resolved-failed" or "reconciled" => "The terminal receipt is retained; local source preservation and cleanup must finish.",
            _ => "Retained work requires review.",
        };
        // Counts use N0, so 12345 shows as "12,345" in a culture that groups digits with commas.
        if (snapshot.Custody.RecordCount is { } records)
        {
            DiscoveryCustodyText.Text += $" {records:N0} records retained.";
        }
        if (snapshot.Custody.VerifiedAt is { } verifiedAt)
        {
            // The verification time is converted to local time before formatting.
            DiscoveryCustodyText.Text += $" Verified {verifiedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}.";
        }
        // Only "empty" and "unread" get the pre-work text; every other phase, including unknown
        // ones, gets the resume text.
        DiscoveryRecoveryText.Text = snapshot.Custody.Phase is "empty" or "unread"
            ? "The worker verifies local custody, signed trust and server permission before requesting work."
            : "Start or retry resumes the original attempt. An interrupted source is not invoked again automatically. Results and source remain until the exact terminal receipt and required preservation checks permit cleanup.";
        var options = _options.Discovery;
        // Every figure comes from the discovery options, so the text always matches the configured
        // limits.
        DiscoveryLimitsText.Text = $"One browser source at a time; up to {options.MaximumTabs} owned tabs and {options.MaximumSeconds:N0} seconds per invocation. " +
            $"Disk budgets: results {options.SpoolMaximumBytes:N0}, audit {options.AuditMaximumBytes:N0}, completed source {options.CompletedMaximumBytes:N0}, rejected source {options.RejectedMaximumBytes:N0}, cache {options.CacheMaximumBytes:N0} bytes. " +
            "A full store pauses new work; retained history is preserved.";
        DiscoveryLastPassText.Text = snapshot.LastCompletedPassAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "No completed pass yet.";
        // When suspended, Start is relabelled Retry recovery, and the same
        // ChangeDiscoveryAsync(true) runs either way.
        StartDiscoveryButton.Content = snapshot.Suspended ? "Retry recovery" : "Start worker";
        // Start and Stop are never both enabled, because Start needs the worker not running and
        // Stop needs it running. Both also need no stop in progress, no pending command and no
        // exit request.
        StartDiscoveryButton.IsEnabled = !_exitRequested && !_discoveryCommandPending && !snapshot.Running && !snapshot.Stopping;
        StopDiscoveryButton.IsEnabled = !_exitRequested && !_discoveryCommandPending && snapshot.Running && !snapshot.Stopping;
    }

    /// <summary>
    /// Unlisted outcomes, including null, fall back to the reconciliation message.
    /// </summary>
    private static string OutcomeText(string outcome) => outcome switch
    {
        "starting" => "Opening the original local custody.",
        "stopped" => "Work and recovery records are retained.",
        "idle" => "Waiting for authorized work.",
        "waiting-for-credential" => "Waiting for a current connection credential.",
        "waiting-for-server" => "Waiting for the Enterprise connection.",
        "waiting-for-storage" or "recovery-waiting-for-storage" => "Waiting for storage capacity.",
        "admission-disabled" => "The server is not admitting new work.",
        "review-required" => "Repair the reported condition before retrying.",
        "delivery-pending" or "recovery-delivery-pending" => "Continuing delivery of retained results.",
        "awaiting-handoff" => "Waiting for downstream outcomes.",
        "completed" => "The last attempt completed.",
        "resolved-failed" or "failed" => "The last failure was reconciled.",
        "cancelled" => "The last cancellation was reconciled.",
        "lease-rejected" => "The prior grant was rejected and its custody reconciled.",
        _ => "Waiting for the original attempt to be reconciled.",
    };

    /// <summary>
    /// Null or whitespace yields only the closing period; otherwise a code "X" gives "; failure
    /// posture X.".
    /// </summary>
    private static string FailureSuffix(string? failureCode)
        => string.IsNullOrWhiteSpace(failureCode) ? "." : "; failure posture " + failureCode + ".";
}
