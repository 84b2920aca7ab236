/*
 * Wires the main window's lifecycle and its browser tabs. As tabs are created and closed, it
 * attaches and detaches WebView navigation, message, capture and interception handlers. JSON
 * messages posted from pages are routed to the script executor, recorder, playback, picker,
 * console and DOM-mutation services. Tab action buttons launch workspace scripts through the
 * preprocessor and the script task manager, and a tab's buttons are cleared once the task that
 * owns them stops running. On load the window applies version, theme and settings, opens a
 * workspace and subscribes to hint, notification and approval services; on close it asks about
 * unsaved scripts, stops execution and saves workspace state.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AvalonDock;
using AvalonDock.Layout;
using Talletix.Actions;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Panels;
using Talletix.Scripting;
using Talletix.Scripting.Namespaces;
using static Talletix.Scripting.Namespaces.JsInterop;
using Talletix.Services;
using Talletix.Input;
using Talletix.Models;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Visibility = System.Windows.Visibility;
using Brush = System.Windows.Media.Brush;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace Talletix;
public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged, IPaneManager, IPickerProvider
{
    /// <summary>
    /// Runs once a tab's WebView and surface exist. Each subscription made here is undone in
    /// OnTabClosing, so the two methods must stay in step when handlers are added or removed.
    /// </summary>
    private void OnTabInitialized(BrowserTabInfo tab)
    {
        // Wire navigation for the tab's WebView
        var wv = _browserTabManager.GetWebViewForTab(tab.Id);
        if (wv != null)
        {
            // Navigation and page messages from every tab go to the same two window handlers; the
            // message handler uses the sender to tell tabs apart.
            wv.NavigationCompleted += WebView_NavigationCompleted;
            wv.WebMessageReceived += WebView_WebMessageReceived;
            // Network capture is optional and skipped when absent, while interception is always
            // attached; the tab name is passed only to capture.
            _networkCaptureService?.AttachToTab(wv, tab.Id, tab.Name);
            _interceptionService.AttachToTab(wv, tab.Id);
        }

        var tabControl = _browserTabManager.GetSurfaceForTab(tab.Id);
        if (tabControl != null)
        {
            // The surface gets the shared LLM and TTS services plus a callback that opens a new
            // tab through the tab manager.
            tabControl.Llm = _llmProvider;
            tabControl.Tts = _ttsService;
            tabControl.CreateNewTab = async () => await _browserTabManager.CreateTabAsync();
            tabControl.ActionButtonScriptRequested += OnActionButtonScriptRequested;
        }

        // This event is on the tab model rather than the surface, so it is wired even when no
        // surface is found for the tab.
        tab.ActionButtonsChanged += OnTabActionButtonsChanged;
    }

    /// <summary>
    /// Mirrors OnTabInitialized, removing the same handlers so a closed tab's WebView, surface and
    /// model stop calling into the window.
    /// </summary>
    private void OnTabClosing(BrowserTabInfo tab)
    {
        var wv = _browserTabManager.GetWebViewForTab(tab.Id);
        if (wv != null)
        {
            wv.NavigationCompleted -= WebView_NavigationCompleted;
            wv.WebMessageReceived -= WebView_WebMessageReceived;
            _networkCaptureService?.DetachFromTab(wv);
            _interceptionService.DetachFromTab(wv);
        }

        var tabControl = _browserTabManager.GetSurfaceForTab(tab.Id);
        if (tabControl != null)
            tabControl.ActionButtonScriptRequested -= OnActionButtonScriptRequested;

        tab.ActionButtonsChanged -= OnTabActionButtonsChanged;
    }

    /// <summary>
    /// Pushes the tab's current button list to its surface through UIDispatcher.Run; an empty list
    /// clears the buttons instead of setting an empty set. A tab with no surface is skipped.
    /// </summary>
    private void OnTabActionButtonsChanged(BrowserTabInfo tab)
    {
        UIDispatcher.Run(() =>
        {
            var tabControl = _browserTabManager.GetSurfaceForTab(tab.Id);
            if (tabControl == null) return;
            if (tab.ActionButtons.Count > 0)
                tabControl.SetActionButtons(tab.ActionButtons);
            else
                tabControl.ClearActionButtons();
        });
    }

    /// <summary>
    /// Runs the script behind a tab action button as a user task. Nothing happens without an open
    /// workspace or when the button has no script; missing files and exceptions are only logged.
    /// </summary>
    private void OnActionButtonScriptRequested(TabActionButton btn)
    {
        if (_currentWorkspace == null || string.IsNullOrEmpty(btn.Script)) return;

        try
        {
            // Locate the script file
            string? scriptPath = Path.IsPathRooted(btn.Script)
                ? btn.Script
                : ResolveButtonScriptPath(btn.Script, btn.WorkflowBasePath, _currentWorkspace.RootPath);

            // A relative name that none of the candidate folders contains resolves to null and
            // ends here, as does a rooted path that does not exist.
            if (scriptPath == null || !File.Exists(scriptPath))
            {
                _consoleLogger.Log("error", $"Button script not found: '{btn.Script}'");
                return;
            }

            // The preprocessor combines the script with workspace material into one source and
            // supplies the timeout passed to the task manager.
            var scriptFile = new ScriptFile(scriptPath);
            var preprocessor = new ScriptPreprocessor();
            var preprocessed = preprocessor.Process(scriptFile, _currentWorkspace);

            // Create worker context from button payload.
            var workerContext = new WorkerContext
            {
                Item = btn.Data != null
                    ? Obj(btn.Data.Select(kv => (kv.Key, kv.Value)).ToArray())
                    : Obj(),
                QueueName = ""
            };

            // StartAsync is not awaited; the beforeRun callback stores the button payload under
            // the new task's id, so the script reads the button data as its worker item with an
            // empty queue name.
            var scriptCtx = _scriptContextFactory.Create();
            string taskLabel = $"Button: {btn.Label}";
            _scriptTaskManager.StartAsync(
                taskLabel, preprocessed.CombinedSource, scriptCtx,
                preprocessed.TimeoutMs, ScriptTaskOrigin.User,
                sourceFilePath: scriptPath,
                beforeRun: id => _queueWorkerService.SetWorkerContext(id, workerContext));

            // Subscribe to task end so we can remove the action button when this execution finishes.
            _scriptTaskManager.TaskStatusChanged -= OnScriptTaskEnded;
            // Removing the handler first keeps a single subscription no matter how many buttons
            // are clicked, so OnScriptTaskEnded runs once per status change rather than once per
            // click.
            _scriptTaskManager.TaskStatusChanged += OnScriptTaskEnded;
        }
        catch (Exception ex)
        {
            _consoleLogger.Log("error", $"Failed to run button script '{btn.Label}': {ex.Message}");
        }
    }

    /// <summary>
    /// Search order for a relative script: workflow/scripts, then the workflow folder, then
    /// root/scripts, then the workspace root; the first existing file wins. For "a.js" with
    /// workflow folder W, W/scripts/a.js is tried before W/a.js. When there is no workflow folder,
    /// only the two root locations are tried.
    /// </summary>
    private static string? ResolveButtonScriptPath(string relativePath, string? workflowBasePath, string workspaceRoot)
    {
        if (workflowBasePath != null)
        {
            // GetFullPath folds any ".." segments in the relative name, so the returned path is
            // absolute and normalized.
            var p = Path.GetFullPath(Path.Combine(workflowBasePath, "scripts", relativePath));
            if (File.Exists(p)) return p;
            p = Path.GetFullPath(Path.Combine(workflowBasePath, relativePath));
            if (File.Exists(p)) return p;
        }
        var globalPath = Path.GetFullPath(Path.Combine(workspaceRoot, "scripts", relativePath));
        if (File.Exists(globalPath)) return globalPath;
        globalPath = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath));
        if (File.Exists(globalPath)) return globalPath;
        return null;
    }

    /// <summary>
    /// Receives status changes for every task, not only button tasks. Running and Promised tasks
    /// are still alive, so their buttons stay.
    /// </summary>
    private void OnScriptTaskEnded(object? sender, ScriptTask task)
    {
        // For simplicity: remove buttons when the task that owns them completes/errors/cancels.
        if (task.Status == ScriptTaskStatus.Running) return;
        // Any other status counts as finished and clears buttons below.
        if (task.Status == ScriptTaskStatus.Promised) return;

        UIDispatcher.Run(() =>
        {
            // A tab is cleared as a whole when any of its buttons belongs to the finished task,
            // which also removes buttons on that tab owned by other tasks.
            foreach (var tab in _browserTabManager.GetAllTabs())
            {
                if (tab.ActionButtons.Count > 0 &&
                    tab.ActionButtons.Any(b => b.OwnerTaskId == task.Id))
                    tab.ClearActionButtons();
            }
        });
    }

    /// <summary>
    /// Pages post their messages as JSON strings. WebMessageAsJson therefore holds a quoted string:
    /// the first deserialize unwraps it to the inner JSON text, and the second reads the typed
    /// fields. A payload that is not a string fails the first step and is dropped by the catch.
    /// </summary>
    private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var messageJson = JsonConvert.DeserializeObject<string>(e.WebMessageAsJson);
            if (messageJson == null) return;

            var message = JsonConvert.DeserializeObject<global::WebViewMessage>(messageJson);

            // Async results return before the type switch because the executor parses the raw JSON
            // itself.
            if (message?.Type == "asyncScriptResult")
            {
                // Forward to script executor service (it handles both input listener and recording modes)
                _scriptExecutorService.HandleAsyncScriptResult(messageJson);
                return;
            }

            if (message?.Type == "console")
            {
                // Forward browser console messages to our console panel
                var level = message.Level ?? "LOG";
                // A console message with no level is logged as LOG, and one with no text as an
                // empty line.
                var msg = message.ConsoleMessage ?? "";
                AppendToConsole(level, msg);
            }
            else if (message?.Type == "actionRecorded" || message?.Type == "recordingStarted" || message?.Type == "recordingStopped")
            {
                // Handle action recorder messages
                _recordingManager.HandleWebMessage(messageJson);
            }
            else if (message?.Type == "waitProgress")
            {
                // Handle wait progress heartbeat - may restart timeout
                _playbackManager.HandleWebMessage(messageJson);
            }
            else if (message?.Type == "pickerSelection")
            {
                // Only the element fields are copied; subscribers receive them through
                // PickerElementSelected with the window as sender.
                var args = new PickerSelectionEventArgs
                {
                    Xpath = message.Xpath,
                    CssSelector = message.CssSelector,
                    TagName = message.TagName,
                    ElementId = message.ElementId,
                    Classes = message.Classes,
                    Text = message.Text,
                    HasParent = message.HasParent
                };
                PickerElementSelected?.Invoke(this, args);
            }
            else if (message?.Type == "pickerModeChanged")
            {
                // The flag is read from the raw text rather than a typed field, so it counts as on
                // only when the serialized form contains exactly "enabled":true without spaces;
                // anything else sets Idle.
                var enabled = messageJson.Contains("\"enabled\":true");
                StatusBar.SetMode(enabled ? AppMode.Picker : AppMode.Idle);
            }
            else if (message?.Type == "dom-mutation")
            {
                // Forward DOM mutation events from injected MutationObserver
                var cdpWebView = sender as CoreWebView2;
                // The sender maps the mutation to its tab; mutations from a sender that is not a
                // CoreWebView2, or that matches no tab, are dropped.
                var tab = cdpWebView != null ? _browserTabManager?.GetTabForWebView(cdpWebView) : null;
                if (tab != null)
                {
                    // Missing selector and mutation type become empty strings, and a missing
                    // timestamp is replaced by the current UTC time in round-trip ("o") format.
                    var evt = new MutationEvent(
                        message.DomSelector ?? "",
                        message.DomOldValue,
                        message.DomNewValue,
                        message.DomAttribute,
                        message.DomMutationType ?? "",
                        message.DomElementId,
                        message.DomElementClass,
                        tab.Id,
                        message.DomTimestamp ?? DateTime.UtcNow.ToString("o"));
                    _domMutationService?.HandleMutation(tab.Id, evt);
                }
            }
        }
        catch
        {
            // Ignore parsing errors
        }
    }

    /// <summary>
    /// Does nothing when there is no dispatcher or no trigger matches the URL. Each trigger gets
    /// its own observer script, built with its list index, and the scripts are run one after
    /// another, so a failing script stops the rest and skips the log line.
    /// </summary>
    private async Task InjectDomMutationObservers(CoreWebView2 coreWebView, string tabId, string url)
    {
        if (_scriptEventDispatcher == null) return;
        var triggers = _scriptEventDispatcher.GetDomMutationTriggers(url);
        if (triggers.Count == 0) return;

        for (int i = 0; i < triggers.Count; i++)
        {
            var script = DomMutationObserver.BuildObserverScript(triggers[i], i);
            await coreWebView.ExecuteScriptAsync(script);
        }

        AppendToConsole("INFO", $"[DomMutation] Injected {triggers.Count} observer(s) for {url}");
    }

    /// <summary>
    /// Navigates the active tab only; an empty URL or no active WebView makes this a no-op.
    /// </summary>
    private void NavigateTo(string url)
    {
        var wv = _browserTabManager?.GetActiveWebView();
        if (!string.IsNullOrEmpty(url) && wv is not null)
        {
            wv.Navigate(url);
        }
    }

    /// <summary>
    /// SourceInitialized is raised after the window handle exists, which ForceTaskbarIcon needs to
    /// set the class icon.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Explicitly set the window icon so it appears in the taskbar.
        // XAML Icon property does not always apply before the handle is created.
        try
        {
            // Any failure, whether loading the packed icon or converting it, is swallowed so the
            // window still opens.
            this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/talletix.ico"));

            // WinForms-style apps need this to force the taskbar to refresh the icon.
            ForceTaskbarIcon();
        }
        catch
        {
            // Ignore icon loading errors
        }
    }

    /// <summary>
    /// WPF keeps the icon as an image, so it is re-encoded as PNG in memory, loaded as a GDI+
    /// bitmap, and turned into an HICON for the native window class.
    /// </summary>
    private void ForceTaskbarIcon()
    {
        // We need to convert the WPF Icon into an HICON and set it as the window class icon
        var icon = (this.Icon as System.Windows.Media.Imaging.BitmapSource);
        if (icon != null)
        {
            var windowHandle = new WindowInteropHelper(this).Handle;
            // Without a handle there is no window class to update yet.
            if (windowHandle == IntPtr.Zero) return;

            // Convert WPF BitmapSource to MemoryStream, load as Bitmap, and get an HICON.

            using (var ms = new MemoryStream())
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(icon));
                enc.Save(ms);
                // The encoder leaves the stream at its end; rewinding lets Bitmap read the PNG
                // from the first byte.
                ms.Seek(0, SeekOrigin.Begin);
                using (var bmp = new System.Drawing.Bitmap(ms))
                {
                    var hIcon = bmp.GetHicon();
                    // One HICON serves both the large and the small class icon.
                    SetClassLongPtr(windowHandle, -14 /* GCLP_HICON */, hIcon);
                    SetClassLongPtr(windowHandle, -34 /* GCLP_HICONSM */, hIcon); // For small icon on taskbar
                }
            }
        }
    }

    /// <summary>
    /// Startup wiring after the window is shown. Theme, workspace and settings are applied first,
    /// then services are subscribed, and last the history prune and first-run wizard are queued.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (version != null)
        {
            // Drops build metadata after '+': "1.4.2+abc123" becomes "1.4.2". A '+' at index 0 or
            // no '+' leaves the string unchanged.
            var plusIndex = version.IndexOf('+');
            if (plusIndex > 0)
                version = version[..plusIndex];
            Title = $"Talletix v{version}";
        }

        if (Talletix.Services.ThemeService.IsDark)
            DockingManager.Theme = new AvalonDock.Themes.Vs2013DarkTheme();
        else
            DockingManager.Theme = new AvalonDock.Themes.Vs2013LightTheme();
        Background = (Brush)FindResource("BgPrimary");

        Talletix.Services.ThemeService.ApplyTitleBarTheme(this);

        // The keyboard manager starts before workspace state is loaded or any workspace is opened.
        _keyboardManager.Start();

        // Load last workspace if available
        LoadWorkspaceState();

        // Wire up cancel picker event
        StatusBar.CancelPickerRequested += async (s, args) => await ForceDisablePickerModeAsync();

        // Wire restored script promise timeout to task manager
        _scriptTaskManager.PromiseTimeoutMinutes = _appSettings.Get<int>("ScriptPromiseTimeoutMinutes", 1440);

        // Restore robots.txt compliance badge state
        if (_appSettings.Get("RobotsCompliance") != "false")
        {
            // Any value other than "false" counts as enabled, including an absent key, so
            // compliance is on by default.
            RobotsStatusBadge.Visibility = Visibility.Visible;
            AppendToConsole("INFO", "[Robots] robots.txt compliance is enabled");
        }
        // The handler goes through Dispatcher.Invoke before touching the badge, then shows or
        // collapses it to match the blocked flag.
        _browserTabManager.RedirectsBlockedChanged += blocked =>
        {
            Dispatcher.Invoke(() => RedirectBlockBadge.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed);
        };

        // Initialize command palette
        InitializeCommandPalette();

        // Initialize tab switcher
        _tabSwitcher.SetTabManager(_browserTabManager);
        // The switcher gets both the tab manager and this window as owner before it is used.
        _tabSwitcher.SetOwnerWindow(this);

        // Launch options (--workspace)
        if (_launchOptions.AutomationEnabled && !string.IsNullOrWhiteSpace(_launchOptions.WorkspacePath))
        {
            // An automation launch with a workspace path takes precedence over auto-loading; a
            // missing folder is only logged and nothing else is opened.
            if (Directory.Exists(_launchOptions.WorkspacePath))
                _workspacePane!.OpenWorkspace(_launchOptions.WorkspacePath);
            else
                AppendToConsole("ERROR", "[Automation] Workspace path not found: " + _launchOptions.WorkspacePath);
        }
        else if (_appSettings.Get<bool>("AutoLoadLastWorkspace", true))
        {
            // Fall back to most-recent workspace from the database.
            var mostRecent = _recentWorkspacesRepo.GetRecent().FirstOrDefault();
            // Only the first entry from GetRecent is tried; if its folder is gone, no workspace
            // opens.
            if (mostRecent != null && Directory.Exists(mostRecent.Path))
                _workspacePane!.OpenWorkspace(mostRecent.Path);
        }

        // Script tabs are restored after the workspace has had its chance to open.
        RestoreScriptTabs();

        // Apply Whisper microphone setting at startup.
        _whisperService.DefaultDeviceId = _appSettings.Get("WhisperMicDeviceId");
        // Microphone settings are applied in startup mode after the saved default device id is
        // set.
        ApplyWhisperSettings(isStartup: true);

        if (HostedApiServerService.ShouldRunHostedApiServer(_launchOptions, _appSettings))
        {
            // The hosted-API UI update is started but not awaited, so loading continues while the
            // server comes up.
            _ = UpdateHostedApiUiWhenReadyAsync();
        }

        // Menu state is resynced on every layout pass of the docking manager and once now for the
        // first draw.
        DockingManager.LayoutUpdated += (_, _) => SyncMenuState();
        SyncMenuState();
        SyncRunMenuState();

        // Wire up the hint service
        _hintService.HintRequested += OnHintRequested;
        // Hint rules are registered with the hosted API server's port.
        DefaultHintRules.Register(_hintService, _hostedApiServer.Port);

        // Wire up the notification service
        _notificationService.NotificationAdded += OnNotificationAdded;
        _notificationService.UnreadCountChanged += OnUnreadCountChanged;

        // Wire up approval queue badge updates (applied to whichever button is active this session).
        _mcpApprovalQueue.PendingApprovalsChanged += OnApprovalQueueChanged;
        // The pending count is stored and drawn right away, so the badge is correct before the
        // first change event arrives.
        _lastApprovalPendingCount = _mcpApprovalQueue.PendingCount;
        UpdateApprovalPendingBadge(_lastApprovalPendingCount);

        // Wire up the notification flyout
        NotificationFlyout.AllMarkedRead += () =>
        {
            // Each flyout action changes the notification service first and then redraws the
            // flyout from it.
            _notificationService.MarkAllRead();
            RefreshNotificationFlyout();
        };
        NotificationFlyout.AllCleared += () =>
        {
            _notificationService.Clear();
            RefreshNotificationFlyout();
        };
        NotificationFlyout.NotificationClicked += id =>
        {
            _notificationService.MarkRead(id);
            // The notification is marked read before its action runs; an id that is no longer
            // listed, or a notification with no action, just refreshes the flyout.
            var n = _notificationService.GetAll().FirstOrDefault(x => x.Id == id);
            n?.OnAction?.Invoke();
            RefreshNotificationFlyout();
        };

        // Wire up first-notification checklist flag
        _checklistService.FlagChanged += OnChecklistFlagForNotification;

        // Wire up navigate-example hint action
        var navRule = _hintService.GetRule("first-navigation");
        // The hint's action opens a scratchpad with a starter script; if the rule is not
        // registered, nothing is wired.
        if (navRule != null)
        {
            navRule.OnAction = () =>
            {
                OpenScratchpadWithContent(
                    "Navigate Example",
                    """
                    await g.tabs.newBrowserTab();
                    await g.nav.navigateToUrl('https://example.com');

                    const url = await g.page.getUrl();
                    g.log('Current URL: ' + url);
                    """);
            };
        }

        // Wire up script-first-run hint action (opens help pane)
        var structureHintRule = _hintService.GetRule("script-first-run");
        // Same pattern as the navigation hint: the action shows the help pane and its home page.
        if (structureHintRule != null)
        {
            structureHintRule.OnAction = () =>
            {
                ToggleAnchorable(HelpAnchorable, true);
                _helpPane!.ShowHome();
            };
        }

        // Wire up task status changed for queue processor and badge updates
        _scriptTaskManager.TaskStatusChanged += OnScriptTaskStatusChanged;

        // Wire up history retention: prune stale http-trace data and surface the result in the console.
        int retentionDays = _appSettings.Get<int>("HistoryRetentionDays", 30);
        // The retention value is set before pruning starts. PruneHistory runs on the thread pool,
        // and its completion message is marshalled back through Dispatcher.Invoke before writing
        // to the console.
        _networkCaptureService!.RetentionDays = retentionDays;
        _networkCaptureService.PruneCompleted += msg =>
            Dispatcher.Invoke(() => AppendToConsole("INFO", $"[History] {msg}"));
        _ = Task.Run(() => _networkCaptureService.PruneHistory());

        // First-run wizard: show on the very first launch (key absent).
        if (_appSettings.Get("WizardCompleted") == null)
        {
            // Background priority defers the wizard until higher-priority dispatcher work, such as
            // layout and rendering of the loaded window, has run.
            Dispatcher.InvokeAsync(() => ShowFirstRunWizard(), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Answering No cancels the close and leaves everything running. After that point the close is
    /// not cancelled, and shutdown stops the hosted server, queue workers, editor runs and script
    /// tasks before saving workspace state last.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Prompt if there are any unsaved script documents
        if (_scriptDocumentManager.HasUnsavedChanges())
        {
            var result = MessageBox.Show(
                "Some scripts have unsaved changes. Close anyway?",
                "Unsaved Changes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
        }

        // Hide the MCP status bar badge before the window closes.
        McpStatusBadge.Visibility = Visibility.Collapsed;

        // Stopping the hosted API server comes before workers and scripts are stopped.
        _hostedApiServer.Stop();

        // Stop all queue workers
        _queueWorkerService?.Stop();

        // Stop running standalone-editor executions
        StopOpenScriptEditors();

        // Cancel all running scripts
        _scriptTaskManager.StopAll();

        SaveWorkspaceState();
    }

    /// <summary>
    /// Iterates a copy of the documents so the dictionary can change while editors stop without
    /// breaking the enumeration. Only standalone script editors are stopped.
    /// </summary>
    private void StopOpenScriptEditors()
    {
        foreach (var doc in _openScriptDocuments.Values.ToList())
        {
            if (doc.Content is StandaloneScriptEditor editor)
                editor.StopExecution();
        }
    }

    /// <summary>
    /// As a preview event this runs before the focused control sees the key. Escape is consumed
    /// only while the command palette is visible; every other key passes through.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Close the command palette on Escape
        if (e.Key == Key.Escape)
        {
            if (_commandPalette?.IsVisible == true)
            {
                _commandPalette.Hide();
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// A failed open, or a success with no workspace, is logged and raised as a notification, and
    /// the current state is left untouched. A successful open shows the workspace in its pane and
    /// then applies it.
    /// </summary>
    private void OnWorkspaceRuntimeOpened(WorkspaceOpenResult result)
    {
        if (!result.Success || result.Workspace == null)
        {
            var error = result.Error ?? "Failed to open workspace.";
            _consoleLogger.Log("ERROR", $"[Workspace] {error}");
            _notificationService.Add(NotificationType.Error, "Error", error, NotificationSeverity.Warning);
            return;
        }

        _workspacePane!.DisplayWorkspace(result.Workspace);
        OnWorkspaceChanged(this, result.Workspace);
    }

    /// <summary>
    /// Clears the pane's display, then resets the window state through OnWorkspaceClosed.
    /// </summary>
    private void OnWorkspaceRuntimeClosed()
    {
        _workspacePane!.ClearWorkspaceDisplay();
        OnWorkspaceClosed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Makes the workspace current, hands its per-workspace services to every pane that reads them,
    /// fires one-time hints, then rebuilds the workflow UI.
    /// </summary>
    private void OnWorkspaceChanged(object? sender, Workspace workspace)
    {
        _currentWorkspace = workspace;
        _activeWorkflowName = _workspaceServices.ActiveWorkflowName;
        StatusBar.SetContext($"Workspace opened: {workspace.Name}");
        _workersPane!.Workspace = workspace;

        // events.json presence means the user has already created an event trigger — no need to show the hint
        if (File.Exists(Path.Combine(workspace.RootPath, "events.json")))
            _checklistService.SetFlag("Checklist_EventTriggerCreated");

        // The queue and ledger panes each get the queue repository, the ledger repository and the
        // display config, so either pane can show both.
        _searchPane!.SearchService = _workspaceServices.Search;
        _storePane!.StoreRepository = _workspaceServices.Store;
        _queuePane!.QueueRepository = _workspaceServices.Queue;
        _queuePane!.WorkflowLedgerRepository = _workspaceServices.WorkflowLedger;
        _queuePane!.WorkflowLedgerDisplayConfig = _workspaceServices.WorkflowLedgerDisplayConfig;
        _workflowLedgerPane!.WorkflowLedgerRepository = _workspaceServices.WorkflowLedger;
        _workflowLedgerPane!.WorkflowLedgerDisplayConfig = _workspaceServices.WorkflowLedgerDisplayConfig;
        _workflowLedgerPane!.QueueRepository = _workspaceServices.Queue;

        // Watch for empty workspace — fire once
        if (_appSettings.Get("Hint_workspace-empty_Fired") is null)
        {
            // Only top-level .js and .lua files in scripts count; files in subfolders do not.
            var scriptsDir = Path.Combine(workspace.RootPath, "scripts");
            bool hasScripts = Directory.Exists(scriptsDir)
                && (Directory.GetFiles(scriptsDir, "*.js").Length > 0
                    || Directory.GetFiles(scriptsDir, "*.lua").Length > 0);

            // The flag is stored before the hint fires, so this hint appears once across all
            // workspaces, not once per workspace.
            if (!hasScripts)
            {
                _appSettings.Set("Hint_workspace-empty_Fired", "1");
                _hintService.TriggerHint("workspace-empty");
            }
        }

        // Watch for no scripts at all — fire once
        if (_appSettings.Get("Hint_no-scripts-in-workspace_Fired") is null)
        {
            // Same check as above under its own flag. On a first open of a workspace with no
            // top-level .js or .lua scripts, both hints fire and both flags are set.
            var scriptsDir2 = Path.Combine(workspace.RootPath, "scripts");
            bool hasScripts2 = Directory.Exists(scriptsDir2)
                && (Directory.GetFiles(scriptsDir2, "*.js").Length > 0
                    || Directory.GetFiles(scriptsDir2, "*.lua").Length > 0);

            if (!hasScripts2)
            {
                _appSettings.Set("Hint_no-scripts-in-workspace_Fired", "1");
                _hintService.TriggerHint("no-scripts-in-workspace");
            }
        }

        // The dropdown is rebuilt before the UI state for the active workflow is applied, and
        // menus are resynced last.
        PopulateWorkflowDropdown(workspace);
        ApplyWorkflowUiState(_activeWorkflowName);
        UpdateToolbarChips();
        SyncMenuState();
    }

    /// <summary>
    /// Reverses OnWorkspaceChanged by clearing every reference it handed out, so panes stop using
    /// the closed workspace's services. It also empties the queue processor and hides the workflow
    /// selector.
    /// </summary>
    private void OnWorkspaceClosed(object? sender, EventArgs e)
    {
        _currentWorkspace = null;
        _activeWorkflowName = null;
        StatusBar.SetContext("No workspace");
        StatusBar.SetWorkflowName(null);
        _workersPane!.Workspace = null;
        _searchPane!.SearchService = null;
        _storePane!.StoreRepository = null;
        _queuePane!.QueueRepository = null;
        _queuePane!.WorkflowLedgerRepository = null;
        _queuePane!.WorkflowLedgerDisplayConfig = null;
        _workflowLedgerPane!.WorkflowLedgerRepository = null;
        _workflowLedgerPane!.WorkflowLedgerDisplayConfig = null;
        _workflowLedgerPane!.QueueRepository = null;
        _queueProcessorPane!.ClearAll();
        _workspacePane!.SetActiveWorkflow(null);
        WorkflowSeparator.Visibility = Visibility.Collapsed;
        WorkflowDropdown.Visibility = Visibility.Collapsed;
        UpdateToolbarChips();
        SyncMenuState();
    }

    /// <summary>
    /// The selection handler is detached while items are rebuilt and reattached on both exit paths.
    /// Without that, clearing the list and setting the default selection would call SwitchWorkflow.
    /// </summary>
    private void PopulateWorkflowDropdown(Workspace workspace)
    {
        var workflows = workspace.GetWorkflows().ToList();

        WorkflowDropdown.SelectionChanged -= WorkflowDropdown_SelectionChanged;
        WorkflowDropdown.Items.Clear();

        // A workspace without workflows hides the selector and its separator.
        if (workflows.Count == 0)
        {
            WorkflowSeparator.Visibility = Visibility.Collapsed;
            WorkflowDropdown.Visibility = Visibility.Collapsed;
            WorkflowDropdown.SelectionChanged += WorkflowDropdown_SelectionChanged;
            return;
        }

        // Add "(None)" option
        WorkflowDropdown.Items.Add(new ComboBoxItem { Content = "(None)", Tag = "(None)" });

        // Add workflow items
        foreach (var wf in workflows)
        {
            var item = new ComboBoxItem { Content = wf.Name, Tag = wf.Name };
            if (!wf.Enabled)
            {
                // Disabled workflows stay visible but greyed out and cannot be selected.
                item.Foreground = (Brush)FindResource("TextTertiary");
                item.IsEnabled = false;
                item.ToolTip = "This workflow is disabled";
            }
            WorkflowDropdown.Items.Add(item);
        }

        // Index 0 is always the "(None)" entry, so a rebuilt list starts with no workflow selected
        // without switching anything.
        WorkflowDropdown.SelectedIndex = 0; // Select "(None)" by default
        WorkflowSeparator.Visibility = Visibility.Visible;
        WorkflowDropdown.Visibility = Visibility.Visible;
        WorkflowDropdown.SelectionChanged += WorkflowDropdown_SelectionChanged;
    }

    private void WorkflowDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The workflow name comes from the item's Tag, and the "(None)" tag becomes null, which
        // means no workflow.
        if (WorkflowDropdown.SelectedItem is ComboBoxItem selected)
        {
            var name = selected.Tag as string == "(None)" ? null : selected.Tag as string;
            SwitchWorkflow(name);
        }
    }

    private void SwitchWorkflow(string? workflowName)
    {
        // Starts the async switch without awaiting it, so the selection handler returns at once.
        _ = SwitchWorkflowAsync(workflowName);
    }

    private async Task SwitchWorkflowAsync(string? workflowName)
    {
        // The runtime controller switches the workflow; the UI state is applied only with the name
        // it returns after success.
        var result = await _workflowRuntimeController.SwitchWorkflowAsync(workflowName);
        if (!result.Success)
        {
            // On failure the error is logged and raised as a notification, and the workflow UI
            // state is not reapplied.
            var error = result.Error ?? "Failed to switch workflow.";
            _consoleLogger.Log("ERROR", $"[Workflow] {error}");
            _notificationService.Add(NotificationType.Error, "Error", error, NotificationSeverity.Warning);
            return;
        }

        ApplyWorkflowUiState(result.WorkflowName);
    }
}
