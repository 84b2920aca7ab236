/*
 * Hosts the node's WebView2 tabs in a WPF window and wires the runtime services around them.
 * StartRuntimeAsync loads settings, starts the hosted API, hands the tab manager a factory for one
 * shared WebView2 environment, subscribes tab and script events, opens the startup workspace and
 * makes sure at least one tab exists. Per-tab handlers are attached when a tab initializes and
 * removed when it closes, feeding navigation and web messages to script events, the executor and
 * the activity log. Until PrepareForShutdown sets the close flag, closing the window only hides
 * it; the automation shutdown callback sets that flag before ending the application.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Talletix.Node
{
    /// <summary>
    /// Small visible browser host for Talletix Node.
    /// The WebView2 control lives in the browser host process so browser
    /// automation, I/O, script execution, and hosted API services stay together.
    /// </summary>
    public partial class NodeWindow : Window, INodeBrowserSurfaceController
    {
        /// <summary>
        /// Creates and tracks tabs, maps a WebView back to its tab for the navigation handler, and
        /// is also passed twice to the script executor's Initialize.
        /// </summary>
        private readonly BrowserTabManager _tabManager;
        private readonly NodeBrowserVisualHost _visualHost;
        /// <summary>
        /// Performs the actual workspace open; this class only resolves the path beforehand and
        /// reports the result afterwards.
        /// </summary>
        private readonly IWorkspaceRuntimeController _workspaceRuntime;
        /// <summary>
        /// Read here only for the current workspace and active workflow name shown in the status
        /// text.
        /// </summary>
        private readonly WorkspaceServiceManager _workspaceServices;
        /// <summary>
        /// Queried for status both right after startup and every time the status text is rebuilt.
        /// </summary>
        private readonly IHostedApiRuntimeService _hostedApi;
        private readonly TalletixLaunchOptions _launchOptions;
        private readonly ScriptContextFactory _scriptContextFactory;
        private readonly QueueWorkerService _queueWorkerService;
        private readonly RequestInterceptionService _interceptionService;
        private readonly ScriptTaskManager _scriptTaskManager;
        private readonly ScriptExecutorService _scriptExecutor;
        private readonly ActionSequenceStorage _sequenceStorage;
        private readonly IActionPlayer _playbackManager;
        private readonly IPaneManager _paneManager;
        private readonly NetworkCaptureService _networkCapture;
        private readonly ScriptEventDispatcher _scriptEvents;
        private readonly AutomationControlService _automationControl;
        /// <summary>
        /// Receives every log line this window writes, each tagged with a category such as Node,
        /// Browser, Workspace or Remote Ops.
        /// </summary>
        private readonly NodeActivityLogService _activity;
        /// <summary>
        /// Shared visibility flag, updated from IsVisibleChanged and explicitly by the show and
        /// hide methods; SurfacesVisible reads it.
        /// </summary>
        private readonly NodeBrowserSurfaceState _surfaceState;
        private readonly NodeRuntimeLifecycleService _lifecycle;
        private readonly NodeSettingsService _nodeSettings;

        /// <summary>
        /// Null until GetOrCreateWebViewEnvironmentAsync first succeeds, then reused, so every tab
        /// shares one user data folder and one set of browser arguments.
        /// </summary>
        private CoreWebView2Environment? _webViewEnvironment;
        /// <summary>
        /// Set only by PrepareForShutdown; while it is false, OnClosing cancels every close and
        /// hides the window instead.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Only stores the injected collaborators; nothing is started here, so the runtime stays
        /// idle until StartRuntimeAsync runs.
        /// </summary>
        public NodeWindow(
            BrowserTabManager tabManager,
            NodeBrowserVisualHost visualHost,
            IWorkspaceRuntimeController workspaceRuntime,
            WorkspaceServiceManager workspaceServices,
            IHostedApiRuntimeService hostedApi,
            TalletixLaunchOptions launchOptions,
            ScriptContextFactory scriptContextFactory,
            QueueWorkerService queueWorkerService,
            RequestInterceptionService interceptionService,
            ScriptTaskManager scriptTaskManager,
            ScriptExecutorService scriptExecutor,
            ActionSequenceStorage sequenceStorage,
            IActionPlayer playbackManager,
            IPaneManager paneManager,
            NetworkCaptureService networkCapture,
            ScriptEventDispatcher scriptEvents,
            AutomationControlService automationControl,
            NodeActivityLogService activity,
            NodeBrowserSurfaceState surfaceState,
            NodeRuntimeLifecycleService lifecycle,
            NodeSettingsService nodeSettings)
        {
            _tabManager = tabManager;
            _visualHost = visualHost;
            _workspaceRuntime = workspaceRuntime;
            _workspaceServices = workspaceServices;
            _hostedApi = hostedApi;
            _launchOptions = launchOptions;
            _scriptContextFactory = scriptContextFactory;
            _queueWorkerService = queueWorkerService;
            _interceptionService = interceptionService;
            _scriptTaskManager = scriptTaskManager;
            _scriptExecutor = scriptExecutor;
            _sequenceStorage = sequenceStorage;
            _playbackManager = playbackManager;
            _paneManager = paneManager;
            _networkCapture = networkCapture;
            _scriptEvents = scriptEvents;
            _automationControl = automationControl;
            _activity = activity;
            _surfaceState = surfaceState;
            _lifecycle = lifecycle;
            _nodeSettings = nodeSettings;

            // StatusText and BrowserTabs are XAML elements that exist only after this call, and
            // StartRuntimeAsync uses both.
            InitializeComponent();
            // Catches every close attempt, including the title-bar button, so OnClosing can turn
            // it into a hide.
            Closing += OnClosing;
            // Keeps the shared state in step with visibility changes that do not go through the
            // show and hide methods, such as a plain Show or Hide call.
            IsVisibleChanged += (_, _) => _surfaceState.SetVisible(IsVisible);
        }

        public bool SurfacesVisible => _surfaceState.IsVisible;

        /// <summary>
        /// Settings load first because the startup workspace path and the WebView2 data folder come
        /// from them. Any exception outside the workspace step is logged and shown as Startup
        /// failed instead of being rethrown, so awaiting callers never see this task fault.
        /// </summary>
        public async Task StartRuntimeAsync()
        {
            try
            {
                _activity.Info("Talletix Node browser host started.", "Node");
                _nodeSettings.Load();
                // Started before any browser work, so the hosted API is already up even if tab
                // initialization fails later.
                await StartHostedApiIfEnabledAsync();

                StatusText.Text = "Initializing browser runtime";
                // The visual host is bound to the XAML BrowserTabs element before any tab is
                // created.
                _visualHost.Initialize(BrowserTabs);
                // Passed as a delegate; the environment is built on its first call and cached in
                // _webViewEnvironment.
                _tabManager.Initialize(GetOrCreateWebViewEnvironmentAsync);
                // These subscriptions come before the workspace open and the fallback tab below,
                // so handlers are in place before this method creates any tab.
                _tabManager.TabInitialized += OnTabInitialized;
                _tabManager.TabClosing += OnTabClosing;
                _tabManager.TabCreated += tab =>
                {
                    _scriptEvents.HandleTabCreated(tab.Id);
                };
                _tabManager.TabClosed += tabId =>
                {
                    _scriptEvents.HandleTabClosed(tabId);
                };
                _tabManager.ActiveTabChanged += tabId =>
                {
                    // A null id is not forwarded to script events.
                    if (tabId != null)
                        _scriptEvents.HandleTabActivated(tabId);
                };

                // Links the script services to one another before any workspace is opened below.
                _scriptContextFactory.SetWorkerService(_queueWorkerService);
                _interceptionService.SetScriptServices(_scriptTaskManager, _scriptContextFactory);
                _scriptExecutor.Initialize(
                    _tabManager,
                    _tabManager,
                    null,
                    _sequenceStorage,
                    _playbackManager,
                    _paneManager);
                // Gives automation two callbacks: opening a workspace, which marshals to the UI
                // thread, and shutting down. Shutdown awaits the lifecycle service first, then on
                // the UI thread sets the close flag so OnClosing no longer cancels, and only then
                // ends the application.
                _automationControl.Configure(OpenWorkspaceForAutomationAsync, async () =>
                {
                    await _lifecycle.ShutdownAsync();
                    // The continuation after the await is not guaranteed to be on the UI thread,
                    // so the window and application calls go through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        PrepareForShutdown();
                        Application.Current.Shutdown();
                    });
                });

                // Caught separately, so a missing or broken startup workspace is logged and
                // startup still reaches the fallback tab and the final status.
                try
                {
                    var startupWorkspace = _nodeSettings.GetEffectiveStartupWorkspacePath();
                    if (!string.IsNullOrWhiteSpace(startupWorkspace))
                    {
                        // OpenWorkspaceAsync throws InvalidOperationException when the runtime
                        // reports failure, which lands in the catch below.
                        await OpenWorkspaceAsync(startupWorkspace);
                    }
                }
                catch (Exception ex)
                {
                    _activity.Error($"Startup workspace skipped: {ex.Message}", "Workspace");
                }

                // Guarantees at least one tab exists, whether no workspace opened or the workspace
                // opened none. The node opens it itself, under the default origin.
                if (_tabManager.Count == 0)
                {
                    var tab = await _tabManager.CreateTabAsync("Tab #0", TabOrigin.User);
                    // Gives the new tab a defined blank page; the null-conditional skips
                    // navigation if no WebView is registered for the tab.
                    _tabManager.GetWebViewForTab(tab.Id)?.Navigate("about:blank");
                }

                // Rebuilt last, so it reflects the workspace and hosted API state after every
                // startup step.
                StatusText.Text = BuildStatusText();
            }
            catch (Exception ex)
            {
                // Reached for failures outside the workspace step, such as tab creation; the
                // window stays open with whatever had already started.
                _activity.Error($"Startup failed: {ex.Message}", "Node");
                StatusText.Text = "Startup failed";
            }
        }

        /// <summary>
        /// Logs nothing when the service is disabled, its URL when running, and otherwise the
        /// recorded start error. For example Enabled true, Running false and a null LastStartError
        /// log "Hosted API failed to start: unknown error".
        /// </summary>
        private async Task StartHostedApiIfEnabledAsync()
        {
            StatusText.Text = "Starting Remote Ops";
            await _hostedApi.StartIfEnabledAsync();
            var status = _hostedApi.GetStatus();
            if (!status.Enabled)
            {
                return;
            }

            if (status.Running)
            {
                // The running message is named by the RemoteOpsEnabled flag.
                var serviceName = status.RemoteOpsEnabled ? "Remote Ops" : "Hosted API";
                _activity.Info($"{serviceName} listening on {status.Url}", "Node");
            }
            else
            {
                _activity.Error($"Hosted API failed to start: {status.LastStartError ?? "unknown error"}", "Remote Ops");
            }
        }

        public void ShowBrowserSurfaces()
        {
            // A call from another thread re-enters this method through a synchronous
            // Dispatcher.Invoke, so the caller waits until the window is shown.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ShowBrowserSurfaces);
                return;
            }

            // Restores the taskbar entry that HideBrowserSurfaces removed, then shows,
            // un-minimizes and activates the window so it comes to the front.
            ShowInTaskbar = true;
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();

            // Set explicitly because Show on an already visible window does not raise
            // IsVisibleChanged.
            _surfaceState.SetVisible(true);
            _activity.Info("Browser surfaces shown.", "Browser");
        }

        public void HideBrowserSurfaces()
        {
            // Same marshalling as ShowBrowserSurfaces, so hiding from another thread also blocks
            // until done.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(HideBrowserSurfaces);
                return;
            }

            // Hide does not destroy the window, so its tabs and services keep running; removing
            // the taskbar entry leaves no visible trace.
            Hide();
            ShowInTaskbar = false;
            _surfaceState.SetVisible(false);
            _activity.Warn("Browser surfaces hidden locally. Remote Ops remains active, but headed-site behavior should be verified for long-running crawls.", "Browser");
        }

        /// <summary>
        /// Only sets the flag and closes nothing; it must run before a close that should really end
        /// the window, otherwise OnClosing cancels it.
        /// </summary>
        public void PrepareForShutdown()
        {
            _allowClose = true;
        }

        /// <summary>
        /// Off the UI thread, InvokeAsync returns a task of a task; Unwrap lets the caller await
        /// the workspace open itself, including its exceptions, rather than just its scheduling.
        /// </summary>
        private async Task OpenWorkspaceForAutomationAsync(string path)
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => OpenWorkspaceAsync(path)).Task.Unwrap();
                return;
            }

            await OpenWorkspaceAsync(path);
        }

        /// <summary>
        /// Relative paths resolve against the process working directory. On failure it throws with
        /// the runtime's error text or a generic message naming the full path. Success writes the
        /// status text, so this must run on the UI thread.
        /// </summary>
        private async Task OpenWorkspaceAsync(string path)
        {
            var fullPath = Path.GetFullPath(path);
            var result = await _workspaceRuntime.OpenWorkspaceAsync(fullPath);
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Error ?? $"Failed to open workspace: {fullPath}");
            }

            _activity.Info($"Workspace opened: {result.Workspace?.RootPath}", "Node");
            StatusText.Text = BuildStatusText();
        }

        private async Task<CoreWebView2Environment> GetOrCreateWebViewEnvironmentAsync()
        {
            // If creation threw earlier, the field is still null and this call tries again.
            if (_webViewEnvironment != null)
                return _webViewEnvironment;

            var userDataFolder = _nodeSettings.GetEffectiveWebViewUserDataDirectory();
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(userDataFolder);

            var extraArgs = _launchOptions.WebViewAdditionalBrowserArguments;
            // Options are built only when extra browser arguments are configured; null leaves
            // WebView2 at its defaults.
            var options = string.IsNullOrWhiteSpace(extraArgs)
                ? null
                : new CoreWebView2EnvironmentOptions(extraArgs);

            // A null browser folder selects the installed WebView2 runtime.
            _webViewEnvironment = await CoreWebView2Environment.CreateAsync(
                null,
                userDataFolder,
                options);

            _activity.Info($"WebView2 environment ready: {userDataFolder}", "Browser");
            return _webViewEnvironment;
        }

        /// <summary>
        /// Wires a newly initialized tab: navigation and web message handlers, network capture and
        /// request interception, keyed by tab id. OnTabClosing undoes the WebView part, so any
        /// attach added here needs a matching detach there.
        /// </summary>
        private void OnTabInitialized(BrowserTabInfo tab)
        {
            var webView = _tabManager.GetWebViewForTab(tab.Id);
            if (webView != null)
            {
                webView.NavigationCompleted += OnNavigationCompleted;
                webView.WebMessageReceived += OnWebMessageReceived;
                _networkCapture.AttachToTab(webView, tab.Id, tab.Name);
                _interceptionService.AttachToTab(webView, tab.Id);
            }

            var surface = _tabManager.GetSurfaceForTab(tab.Id);
            if (surface != null)
            {
                // Called with no arguments, unlike the named fallback tab created at startup.
                surface.CreateNewTab = async () => await _tabManager.CreateTabAsync();
            }
        }

        /// <summary>
        /// Removes exactly what OnTabInitialized attached to the WebView, so a closing tab stops
        /// reporting navigation, messages, captured traffic and interceptions.
        /// </summary>
        private void OnTabClosing(BrowserTabInfo tab)
        {
            var webView = _tabManager.GetWebViewForTab(tab.Id);
            if (webView != null)
            {
                webView.NavigationCompleted -= OnNavigationCompleted;
                webView.WebMessageReceived -= OnWebMessageReceived;
                _networkCapture.DetachFromTab(webView);
                _interceptionService.DetachFromTab(webView);
            }
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Events whose sender is not a CoreWebView2, or whose WebView no longer maps to a tab,
            // are dropped.
            if (sender is not CoreWebView2 webView)
                return;

            var tab = _tabManager.GetTabForWebView(webView);
            if (tab == null)
                return;

            _scriptEvents.HandleNavigationCompleted(webView.Source, tab.Id);
            _activity.Info($"Navigation completed: {tab.Id} {webView.Source}", "Browser");
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson holds a JSON string literal; this unwraps it to the inner JSON
                // text. A non-string message makes this throw and ends in the warning below, and a
                // JSON null returns early.
                var json = JsonConvert.DeserializeObject<string>(e.WebMessageAsJson);
                if (json == null)
                    return;

                // The inner text is parsed a second time for its type, but the executor receives
                // the raw inner JSON, not this object. Types other than the two below are ignored.
                var message = JsonConvert.DeserializeObject<WebViewMessage>(json);
                if (message?.Type == "asyncScriptResult")
                {
                    _scriptExecutor.HandleAsyncScriptResult(json);
                }
                else if (message?.Type == "console")
                {
                    // A missing level is logged as LOG.
                    _activity.Info($"Console {message.Level ?? "LOG"}: {message.ConsoleMessage}", "Browser");
                }
            }
            catch (Exception ex)
            {
                _activity.Warn($"WebView message error: {ex.Message}", "Browser");
            }
        }

        private string BuildStatusText()
        {
            // Yields "workspace | workflow | hosted" when a workspace is open, otherwise only the
            // hosted part. For example workspace Shop, no active workflow and Remote Ops running
            // gives "Shop | global | Remote Ops" followed by its URL; a stopped service adds its
            // last start error when one is recorded.
            var workspace = _workspaceServices.CurrentWorkspace;
            var hosted = _hostedApi.GetStatus();
            var serviceName = hosted.RemoteOpsEnabled ? "Remote Ops" : "Hosted API";
            var hostedText = hosted.Running
                ? $"{serviceName} {hosted.Url}"
                : !string.IsNullOrWhiteSpace(hosted.LastStartError)
                    ? $"{serviceName} stopped: {hosted.LastStartError}"
                    : $"{serviceName} stopped";
            return workspace != null
                ? $"{workspace.Name} | {_workspaceServices.ActiveWorkflowName ?? "global"} | {hostedText}"
                : hostedText;
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_allowClose)
                return;

            // Keep the runtime running while hidden. The explicit
            // Shutdown action performs the full process-level shutdown.
            e.Cancel = true;
            // Goes through the normal hide path, so the shared state and the warning log are
            // updated just as for an explicit hide.
            HideBrowserSurfaces();
        }
    }
}
