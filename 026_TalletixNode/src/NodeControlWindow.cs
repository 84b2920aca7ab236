/*
 * A WPF window for one Node, with Status, Settings and Activity tabs. It does not bind to the
 * services. Each time a tab is shown, loaded or switched to, it pulls fresh snapshots through
 * RefreshVisibleTab, so reopening the Settings tab replaces any unsaved field edits with the
 * stored values. Settings are saved by parsing the numeric fields into a NodeSettingsSaveRequest
 * and then reloading the form. Setup bundles are previewed and cached against their exact source
 * text, confirmed in a dialog and then applied. The activity view is rebuilt on demand and
 * extended live from the log's EntryLogged event. Closing the window only hides it, except while
 * the application is shutting down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talletix.Node
{
    public partial class NodeControlWindow : Window
    {
        /// <summary>
        /// Service references are assigned once in the constructor and used for every refresh, save
        /// and action below.
        /// </summary>
        private readonly NodeStatusService _status;
        private readonly NodeSettingsService _settings;
        private readonly NodeRuntimeLifecycleService _lifecycle;
        private readonly INodeBrowserSurfaceController _surfaces;
        private readonly NodeActivityLogService _activity;
        private readonly NodeSetupStatusService _setup;
        private readonly NodeSetupBundleService _setupBundles;
        private readonly INodeDialogService _dialogs;
        /// <summary>
        /// Holds the snapshot from the most recent LoadSettings call; it is replaced on every
        /// reload.
        /// </summary>
        private NodeSettingsSnapshot? _settingsSnapshot;
        /// <summary>
        /// Holds the last setup bundle preview, which ApplySetupBundle_Click reuses only while the
        /// bundle text box still holds exactly the text it was built from.
        /// </summary>
        private NodeSetupBundlePreview? _setupBundlePreview;
        /// <summary>
        /// The exact bundle text the cached preview was parsed from. ApplySetupBundle_Click
        /// compares it to the current text with ordinal string equality, so even one added space
        /// forces a fresh preview.
        /// </summary>
        private string? _setupBundlePreviewSource;
        /// <summary>
        /// The outcome of the last bundle apply is kept here because LoadSettings otherwise clears
        /// the result label. Without it, the reload that follows a successful apply would wipe the
        /// message; previewing or copying the control record sets it back to null.
        /// </summary>
        private string? _setupBundleApplyResultText;
        /// <summary>
        /// Chooses the colour for the retained apply result: true shows it with the ErrorText
        /// resource, false with SuccessText.
        /// </summary>
        private bool _setupBundleApplyResultIsError;

        /// <summary>
        /// Every service is stored before InitializeComponent, so any handler that fires while the
        /// XAML is being built already sees non-null services.
        /// </summary>
        public NodeControlWindow(
            NodeStatusService status,
            NodeSettingsService settings,
            NodeRuntimeLifecycleService lifecycle,
            INodeBrowserSurfaceController surfaces,
            NodeActivityLogService activity,
            NodeSetupStatusService setup,
            NodeSetupBundleService setupBundles,
            INodeDialogService dialogs)
        {
            _status = status;
            _settings = settings;
            _lifecycle = lifecycle;
            _surfaces = surfaces;
            _activity = activity;
            _setup = setup;
            _setupBundles = setupBundles;
            _dialogs = dialogs;

            InitializeComponent();
            // Fills whichever tab is selected the first time the window finishes loading; later
            // refreshes come from ShowTab and tab switches.
            Loaded += (_, _) => RefreshVisibleTab();
            // The log can raise EntryLogged from any thread; OnActivityEntryLogged moves the work
            // onto the UI thread itself.
            _activity.EntryLogged += OnActivityEntryLogged;
            // Turns the close button into a hide, so the same instance, with its log subscription
            // and cached state, is reused by later ShowTab calls.
            Closing += (_, e) =>
            {
                // Once the dispatcher has begun shutting down, the close is allowed to go ahead so
                // the window ends with the application.
                if (Application.Current?.Dispatcher.HasShutdownStarted == true)
                {
                    return;
                }

                // In every other case the close is cancelled and the window is only hidden.
                e.Cancel = true;
                Hide();
            };
        }

        /// <summary>
        /// Can be called from any thread; it brings the window forward with the requested tab
        /// selected and freshly filled.
        /// </summary>
        public void ShowTab(NodeControlTab tab)
        {
            // Off the UI thread, the call re-enters itself through Dispatcher.Invoke, which waits
            // for completion, so the caller returns only once the window has been updated.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowTab(tab));
                return;
            }

            // Any value other than Settings or Activity, Status included, selects the status tab.
            Tabs.SelectedItem = tab switch
            {
                NodeControlTab.Settings => SettingsTabItem,
                NodeControlTab.Activity => ActivityTabItem,
                _ => StatusTabItem
            };

            // Refreshes explicitly because re-selecting the already selected tab raises no
            // SelectionChanged. When the tab does change, Tabs_SelectionChanged also refreshes, so
            // the refresh can run twice.
            RefreshVisibleTab();

            if (!IsVisible)
            {
                Show();
            }

            // A minimized window is restored first, because Activate alone does not un-minimize
            // it.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }

        /// <summary>
        /// Status is refreshed whatever tab is showing, because RefreshStatus also fills the header
        /// and the setup summary. Only the selected tab's heavier content is reloaded: Settings
        /// from the settings service, Activity from a fresh search.
        /// </summary>
        private void RefreshVisibleTab()
        {
            RefreshStatus();
            if (ReferenceEquals(Tabs.SelectedItem, SettingsTabItem))
            {
                LoadSettings();
            }
            else if (ReferenceEquals(Tabs.SelectedItem, ActivityTabItem))
            {
                RefreshActivity();
            }
        }

        /// <summary>
        /// Combines three separate reads, the runtime status snapshot, the stored settings and the
        /// setup snapshot, into the Status tab and header text. Nothing is cached, so each call
        /// reflects the services at that moment.
        /// </summary>
        private void RefreshStatus()
        {
            var snapshot = _status.GetSnapshot();
            var settings = _settings.Load();
            var setup = _setup.GetSnapshot();
            ApplySetupStatus(setup);
            // With no workspace the header reads "No workspace open". With workspace "Alpha" and
            // no active workflow it reads "Alpha | global".
            HeaderStatusText.Text = snapshot.WorkspaceName is null
                ? "No workspace open"
                : $"{snapshot.WorkspaceName} | {snapshot.ActiveWorkflowName ?? "global"}";

            StatusNodeText.Text = string.IsNullOrWhiteSpace(snapshot.NodeRole)
                ? snapshot.NodeName
                : $"{snapshot.NodeName} ({snapshot.NodeRole})";
            StatusVersionText.Text = snapshot.Version;
            StatusHostText.Text = $"{snapshot.HostMode} on {snapshot.MachineName}";
            StatusStartedText.Text = snapshot.ApplicationStartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            StatusWorkspaceText.Text = snapshot.WorkspacePath ?? "No workspace open";
            StatusWorkflowText.Text = snapshot.ActiveWorkflowName ?? "global";
            // Picks one of three states in order: running wins, then enabled but not listening,
            // then disabled. The URL is shown in all three, and the policy mode from stored
            // settings is then appended after " | policy ".
            StatusRemoteOpsText.Text = snapshot.RemoteOpsRunning
                ? $"running at {snapshot.RemoteOpsUrl}"
                : snapshot.RemoteOpsEnabled
                    ? $"enabled, not listening at {snapshot.RemoteOpsUrl}"
                    : $"disabled ({snapshot.RemoteOpsUrl})";
            StatusRemoteOpsText.Text += $" | policy {settings.RemoteOpsPolicyMode}";
            // While workers run, the text shows paused or started plus the counters. For example,
            // not paused with 2 pools, 3 loops, 1 in flight and 0 run-one gives "started | pools
            // 2, loops 3, in flight 1, run-one 0".
            StatusWorkersText.Text = snapshot.WorkersRunning
                ? $"{(snapshot.WorkersPaused ? "paused" : "started")} | pools {snapshot.WorkerPoolCount}, loops {snapshot.ActiveWorkerCount}, in flight {snapshot.InFlightItemCount}, run-one {snapshot.ActiveRunOneCount}"
                : "stopped";
            StatusTasksText.Text = $"{snapshot.RunningTaskCount} running";
            StatusRemoteViewText.Text = $"{snapshot.ActiveRemoteViewSessionCount} active session(s)";
            StatusSurfacesText.Text = snapshot.BrowserSurfacesVisible ? "visible" : "hidden locally";
            // A blank observer URL means no control connection is configured; otherwise the URL is
            // shown with the URL scope text from the setup snapshot.
            StatusObserverText.Text = string.IsNullOrWhiteSpace(settings.ObserverUrl)
                ? "Not configured for Talletix Control"
                : $"{settings.ObserverUrl} ({setup.ControlUrlScopeText})";
            StatusLastErrorText.Text = snapshot.LastError ?? "None";
        }

        /// <summary>
        /// Copies the setup snapshot's ready-made texts into the setup panel and endpoint URL
        /// fields. It runs on every status refresh.
        /// </summary>
        private void ApplySetupStatus(NodeSetupStatusSnapshot setup)
        {
            SetupSummaryText.Text = setup.SetupStateText;
            SetupNodeText.Text = setup.NodeIdentityText;
            SetupWorkspaceText.Text = setup.WorkspaceText;
            SetupRemoteOpsText.Text = setup.RemoteOpsText;
            SetupControlText.Text = $"{setup.ControlUrlText} Scope: {setup.ControlUrlScopeText}.";
            SetupRestartText.Text = setup.RestartRequiredText;
            SetupBrowserText.Text = setup.BrowserRuntimeText;
            SetupSafetyText.Text = setup.SafetyText;
            // The bind address suggestions are joined with ", "; an empty list leaves nothing
            // after "Suggestions: ".
            SetupBindSuggestionsText.Text = $"{setup.BindAddressText}. Suggestions: {string.Join(", ", setup.BindAddressSuggestions)}";
            DashboardStatusUrlText.Text = setup.DashboardStatusUrl;
            RemoteOpsHealthUrlText.Text = setup.RemoteOpsHealthUrl;
            RemoteOpsSchemaUrlText.Text = setup.RemoteOpsSchemaUrl;
            // The setup messages are written only while the result label is empty, so a result
            // from TestEndpointAsync survives later refreshes. If the messages join to an empty
            // string, the label stays empty and the next refresh tries again.
            if (string.IsNullOrWhiteSpace(EndpointTestResultText.Text))
            {
                EndpointTestResultText.Text = string.Join(" ", setup.SetupMessages);
            }
        }

        /// <summary>
        /// Reloads the stored settings and overwrites every field, so any unsaved edits are
        /// discarded. It then applies the launch-argument locks and clears transient messages,
        /// except a retained bundle apply result.
        /// </summary>
        private void LoadSettings()
        {
            _settingsSnapshot = _settings.Load();
            NodeNameText.Text = _settingsSnapshot.NodeName;
            NodeRoleText.Text = _settingsSnapshot.NodeRole;
            NodeIdText.Text = _settingsSnapshot.NodeId;
            MachineNameText.Text = _settingsSnapshot.MachineName;
            VersionText.Text = _settingsSnapshot.ApplicationVersion;
            RemoteOpsEnabledCheck.IsChecked = _settingsSnapshot.RemoteOpsEnabled;
            RemoteOpsBindText.Text = _settingsSnapshot.RemoteOpsBindAddress;
            // Numbers are written with the invariant culture so they parse back unchanged through
            // the invariant parsing in TryCreateSaveRequest.
            RemoteOpsPortText.Text = _settingsSnapshot.RemoteOpsPort.ToString(CultureInfo.InvariantCulture);
            RemoteOpsUrlText.Text = _settingsSnapshot.RemoteOpsUrl;
            SelectPolicyMode(RemoteOpsPolicyModeCombo, _settingsSnapshot.RemoteOpsPolicyMode);
            RemoteOpsPolicyStateText.Text = GetPolicyStateText(_settingsSnapshot);
            RemoteOpsAllowedMethodsText.Text = _settingsSnapshot.RemoteOpsAllowedMethodsText;
            RemoteOpsDeniedMethodsText.Text = _settingsSnapshot.RemoteOpsDeniedMethodsText;
            RemoteOpsAllowedHighRiskMethodsText.Text = _settingsSnapshot.RemoteOpsAllowedHighRiskMethodsText;
            RemoteOpsDeniedEffectsText.Text = _settingsSnapshot.RemoteOpsDeniedEffectsText;
            RemoteOpsWorkspaceFileWritesEnabledCheck.IsChecked = _settingsSnapshot.RemoteOpsWorkspaceFileWritesEnabled;
            StartupWorkspaceEnabledCheck.IsChecked = _settingsSnapshot.StartupWorkspaceEnabled;
            StartupWorkspacePathText.Text = _settingsSnapshot.StartupWorkspacePath;
            // The startup hint appears only when startup opening is enabled and a non-blank path
            // is set; enabled with a blank path still reads as not configured.
            StartupWorkspaceHintText.Text = _settingsSnapshot.StartupWorkspaceEnabled && !string.IsNullOrWhiteSpace(_settingsSnapshot.StartupWorkspacePath)
                ? $"Node will try to open this workspace at startup: {_settingsSnapshot.StartupWorkspacePath}"
                : "No startup workspace configured.";
            StartAtLoginCheck.IsChecked = _settingsSnapshot.StartAtLogin;
            StartMinimizedCheck.IsChecked = _settingsSnapshot.StartMinimized;
            ShowSurfacesOnStartupCheck.IsChecked = _settingsSnapshot.ShowBrowserSurfacesOnStartup;
            HideSurfacesAfterStartupCheck.IsChecked = _settingsSnapshot.HideBrowserSurfacesAfterStartup;
            ShowStatusOnStartupCheck.IsChecked = _settingsSnapshot.ShowStatusOnStartup;
            ObserverUrlText.Text = _settingsSnapshot.ObserverUrl;
            ObserverHintText.Text = string.IsNullOrWhiteSpace(_settingsSnapshot.ObserverUrl)
                ? "No Talletix Control URL configured. Generate a setup bundle in Talletix Control and paste it above."
                : $"Talletix Control URL: {_settingsSnapshot.ObserverUrl}";
            WebViewDirText.Text = _settingsSnapshot.WebViewUserDataDirectory;
            // A blank configured folder means the default profile is in use. Both branches show
            // the effective folder the settings service resolved.
            WebViewDirHintText.Text = string.IsNullOrWhiteSpace(_settingsSnapshot.WebViewUserDataDirectory)
                ? $"Using default WebView2 profile: {_settingsSnapshot.EffectiveWebViewUserDataDirectory}"
                : $"Using configured WebView2 profile: {_settingsSnapshot.EffectiveWebViewUserDataDirectory}";
            KeepSurfacesVisibleDuringWorkersCheck.IsChecked = _settingsSnapshot.KeepBrowserSurfacesVisibleDuringWorkers;
            RequireDomainWhitelistCheck.IsChecked = _settingsSnapshot.RequireDomainWhitelist;
            AutoApproveWhitelistCheck.IsChecked = _settingsSnapshot.AutoApproveWhitelistedNavigation;
            AllowedDomainsText.Text = _settingsSnapshot.AllowedDomainsText;
            RemoteOpsAuditEnabledCheck.IsChecked = _settingsSnapshot.RemoteOpsAuditEnabled;
            AuditRetentionDaysText.Text = _settingsSnapshot.McpAuditRetentionDays.ToString(CultureInfo.InvariantCulture);
            ActivityLogBufferSizeText.Text = _settingsSnapshot.ActivityLogBufferSize.ToString(CultureInfo.InvariantCulture);
            // Overrides are applied after the values are filled, so locked controls still display
            // the value in force, only disabled.
            ApplyLaunchOverrides(_settingsSnapshot);
            // Validation, restart and port-check messages from earlier actions are cleared here.
            // Callers that want to show a message, such as SaveSettings_Click, must set it after
            // this call.
            SettingsValidationText.Text = string.Empty;
            SettingsRestartText.Text = string.Empty;
            RemoteOpsPortCheckText.Text = string.Empty;
            // Puts back the retained bundle apply result in its error or success colour; with no
            // retained result the label is cleared.
            if (!string.IsNullOrWhiteSpace(_setupBundleApplyResultText))
            {
                SetupBundleResultText.Foreground = FindResource(_setupBundleApplyResultIsError ? "ErrorText" : "SuccessText") as Brush;
                SetupBundleResultText.Text = _setupBundleApplyResultText;
            }
            else
            {
                SetupBundleResultText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Locks each control whose setting comes from launch arguments, then builds one
        /// space-joined explanation. With no overrides the explanation is an empty string.
        /// </summary>
        private void ApplyLaunchOverrides(NodeSettingsSnapshot snapshot)
        {
            var messages = new List<string>();
            SetLaunchControlled(NodeNameText, snapshot.LaunchOverrides.NodeName);
            SetLaunchControlled(NodeRoleText, snapshot.LaunchOverrides.NodeRole);
            SetLaunchControlled(RemoteOpsEnabledCheck, snapshot.LaunchOverrides.RemoteOpsEnabled);
            SetLaunchControlled(RemoteOpsBindText, snapshot.LaunchOverrides.RemoteOpsBindAddress);
            SetLaunchControlled(RemoteOpsPortText, snapshot.LaunchOverrides.RemoteOpsPort);
            // The port check and suggest buttons read both bind address and port, so they are
            // locked if either of the two is overridden.
            SetLaunchControlled(CheckRemoteOpsPortButton, snapshot.LaunchOverrides.RemoteOpsBindAddress || snapshot.LaunchOverrides.RemoteOpsPort);
            SetLaunchControlled(SuggestRemoteOpsPortButton, snapshot.LaunchOverrides.RemoteOpsBindAddress || snapshot.LaunchOverrides.RemoteOpsPort);
            SetLaunchControlled(StartupWorkspaceEnabledCheck, snapshot.LaunchOverrides.WorkspacePath);
            SetLaunchControlled(StartupWorkspacePathText, snapshot.LaunchOverrides.WorkspacePath);
            SetLaunchControlled(WebViewDirText, snapshot.LaunchOverrides.WebViewUserDataDirectory);
            // The three browser-surface startup checkboxes share one override flag, so they are
            // always locked or unlocked together.
            SetLaunchControlled(StartMinimizedCheck, snapshot.LaunchOverrides.BrowserSurfaceVisibility);
            SetLaunchControlled(ShowSurfacesOnStartupCheck, snapshot.LaunchOverrides.BrowserSurfaceVisibility);
            SetLaunchControlled(HideSurfacesAfterStartupCheck, snapshot.LaunchOverrides.BrowserSurfaceVisibility);

            if (snapshot.LaunchOverrides.NodeName)
            {
                messages.Add("Node name is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.NodeRole)
            {
                messages.Add("Node role is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.RemoteOpsEnabled)
            {
                messages.Add("Remote Ops enabled state is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.RemoteOpsBindAddress)
            {
                messages.Add("Remote Ops bind address is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.RemoteOpsPort)
            {
                messages.Add("Remote Ops port is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.WorkspacePath)
            {
                messages.Add("Startup workspace is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.WebViewUserDataDirectory)
            {
                messages.Add("WebView2 profile directory is controlled by launch arguments.");
            }
            if (snapshot.LaunchOverrides.BrowserSurfaceVisibility)
            {
                messages.Add("Browser surface startup visibility is controlled by launch arguments.");
            }

            LaunchOverrideText.Text = string.Join(" ", messages);
        }

        /// <summary>
        /// Unlocking clears the tooltip as well, so a control freed after a reload does not keep a
        /// stale "controlled" hint.
        /// </summary>
        private static void SetLaunchControlled(Control control, bool controlled)
        {
            control.IsEnabled = !controlled;
            control.ToolTip = controlled ? "Controlled by launch arguments." : null;
        }

        /// <summary>
        /// Only the three numeric fields are checked here, in order, and the first failure stops
        /// with its own message. Ranges and all other rules are left to the settings service's
        /// Save. On failure the request is null.
        /// </summary>
        private bool TryCreateSaveRequest(out NodeSettingsSaveRequest request)
        {
            request = null!;
            // The error colour is set up front because SaveSettings_Click switches the same label
            // to the success colour after a save.
            SettingsValidationText.Foreground = FindResource("ErrorText") as Brush;
            // Text is trimmed first, so " 8080 " parses. NumberStyles.None then rejects signs,
            // separators and inner spaces, so "-1" and "8,080" fail, and so does a value too large
            // for int, such as "99999999999".
            if (!int.TryParse(RemoteOpsPortText.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                SettingsValidationText.Text = "Remote Ops port must be a number.";
                return false;
            }
            if (!int.TryParse(AuditRetentionDaysText.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var retentionDays))
            {
                SettingsValidationText.Text = "Audit retention days must be a number.";
                return false;
            }
            if (!int.TryParse(ActivityLogBufferSizeText.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var activityLogBufferSize))
            {
                SettingsValidationText.Text = "Activity log buffer size must be a number.";
                return false;
            }

            request = new NodeSettingsSaveRequest(
                NodeNameText.Text,
                NodeRoleText.Text,
                RemoteOpsEnabledCheck.IsChecked == true,
                RemoteOpsBindText.Text,
                port,
                GetSelectedPolicyMode(RemoteOpsPolicyModeCombo),
                RemoteOpsAllowedMethodsText.Text,
                RemoteOpsDeniedMethodsText.Text,
                RemoteOpsAllowedHighRiskMethodsText.Text,
                RemoteOpsDeniedEffectsText.Text,
                RemoteOpsWorkspaceFileWritesEnabledCheck.IsChecked == true,
                StartupWorkspaceEnabledCheck.IsChecked == true,
                StartupWorkspacePathText.Text,
                StartAtLoginCheck.IsChecked == true,
                StartMinimizedCheck.IsChecked == true,
                ShowSurfacesOnStartupCheck.IsChecked == true,
                HideSurfacesAfterStartupCheck.IsChecked == true,
                ShowStatusOnStartupCheck.IsChecked == true,
                ObserverUrlText.Text,
                WebViewDirText.Text,
                KeepSurfacesVisibleDuringWorkersCheck.IsChecked == true,
                RequireDomainWhitelistCheck.IsChecked == true,
                AutoApproveWhitelistCheck.IsChecked == true,
                AllowedDomainsText.Text,
                RemoteOpsAuditEnabledCheck.IsChecked == true,
                retentionDays,
                activityLogBufferSize);
            return true;
        }

        /// <summary>
        /// Selects the item whose Tag matches the mode by ordinal, case-sensitive comparison. Every
        /// item must be a ComboBoxItem for the cast in the loop to hold. An unknown mode falls back
        /// to index 1.
        /// </summary>
        private static void SelectPolicyMode(ComboBox comboBox, string mode)
        {
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.Tag is string tag && string.Equals(tag, mode, StringComparison.Ordinal))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            comboBox.SelectedIndex = 1;
        }

        private static string GetSelectedPolicyMode(ComboBox comboBox)
        {
            // Returns "standard" when nothing is selected or the selected item has no string Tag.
            return comboBox.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "standard";
        }

        private static string GetPolicyStateText(NodeSettingsSnapshot snapshot)
        {
            // The service's policy warning, when present, is appended after a space.
            var text = "Effective policy: " + snapshot.RemoteOpsPolicyMode + ". Standard blocks high-risk methods unless allowlisted.";
            return snapshot.RemoteOpsPolicyWarning is null ? text : text + " " + snapshot.RemoteOpsPolicyWarning;
        }

        /// <summary>
        /// Rebuilds the whole log view from the service's search using the current filter text, one
        /// formatted entry per line, and scrolls to the newest entry.
        /// </summary>
        private void RefreshActivity()
        {
            var entries = _activity.Search(SearchText.Text);
            ActivityText.Text = string.Join(Environment.NewLine, entries.Select(entry => entry.Format()));
            ActivityText.ScrollToEnd();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the logging thread waits until the UI has handled
        /// the entry. Entries are appended only while the Activity tab is selected and the entry
        /// matches the current filter. Entries logged while another tab is showing appear through
        /// RefreshActivity when the tab is next selected.
        /// </summary>
        private void OnActivityEntryLogged(NodeActivityEntry entry)
        {
            Dispatcher.Invoke(() =>
            {
                if (!ReferenceEquals(Tabs.SelectedItem, ActivityTabItem))
                {
                    return;
                }

                if (!NodeActivityLogService.Matches(entry, SearchText.Text))
                {
                    return;
                }

                // The newline goes only between entries, which keeps the text identical to the
                // newline-joined form RefreshActivity produces.
                if (ActivityText.Text.Length > 0)
                {
                    ActivityText.AppendText(Environment.NewLine);
                }

                ActivityText.AppendText(entry.Format());
                ActivityText.ScrollToEnd();
            });
        }

        private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
        }

        private void ReloadSettings_Click(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as the policy ComboBox. Without
        /// the source check, changing the policy would reload settings and wipe the other unsaved
        /// edits.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, Tabs))
            {
                return;
            }

            RefreshVisibleTab();
        }

        /// <summary>
        /// Parse, save, then reload, in that order. A service rejection lists its errors in the
        /// error colour that TryCreateSaveRequest set.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!TryCreateSaveRequest(out var request))
            {
                return;
            }

            var result = _settings.Save(request);
            if (!result.Success)
            {
                SettingsValidationText.Text = string.Join(Environment.NewLine, result.Errors);
                return;
            }

            _activity.Info("Node settings saved.", "Settings");
            // The reload clears the validation label, so the success message and restart note have
            // to be written after it.
            LoadSettings();
            RefreshStatus();
            SettingsValidationText.Foreground = FindResource("SuccessText") as Brush;
            SettingsValidationText.Text = "Settings saved.";
            SettingsRestartText.Text = result.RestartRequired
                ? "Some changes affect startup, Remote Ops, WebView2, or activity buffer behavior and require restart."
                : string.Empty;
        }

        /// <summary>
        /// Copies the live URL only while Remote Ops is running. A busy or unavailable clipboard
        /// raises ExternalException, which is logged as a warning instead of shown.
        /// </summary>
        private void CopyRemoteOps_Click(object sender, RoutedEventArgs e)
        {
            var snapshot = _status.GetSnapshot();
            if (snapshot.RemoteOpsRunning)
            {
                try
                {
                    Clipboard.SetText(snapshot.RemoteOpsUrl);
                }
                catch (System.Runtime.InteropServices.ExternalException ex)
                {
                    _activity.Warn("Remote Ops URL was not copied because the clipboard is unavailable: " + ex.Message, "Node");
                }
            }
        }

        private void CopyDashboardStatusUrl_Click(object sender, RoutedEventArgs e)
        {
            CopyIfPresent(DashboardStatusUrlText.Text);
        }

        private void CopyRemoteOpsHealthUrl_Click(object sender, RoutedEventArgs e)
        {
            CopyIfPresent(RemoteOpsHealthUrlText.Text);
        }

        private void CopyRemoteOpsSchemaUrl_Click(object sender, RoutedEventArgs e)
        {
            CopyIfPresent(RemoteOpsSchemaUrlText.Text);
        }

        /// <summary>
        /// Copies the URL built from the current fields, which may differ from the address the Node
        /// is actually listening on until settings are saved and applied.
        /// </summary>
        private void CopyConfiguredRemoteOps_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(RemoteOpsUrlText.Text))
            {
                Clipboard.SetText(RemoteOpsUrlText.Text);
            }
        }

        /// <summary>
        /// Keeps the read-only URL field in step with the bind address and port text as the user
        /// types.
        /// </summary>
        private void RemoteOpsEndpoint_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateConfiguredRemoteOpsUrl();
        }

        /// <summary>
        /// Asks the settings service whether the entered bind address and port can be used. If this
        /// Node is already listening at exactly the URL the fields produce, compared without regard
        /// to case, that port is held by the Node itself, so success is reported without asking the
        /// service.
        /// </summary>
        private void CheckRemoteOpsPort_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadRemoteOpsEndpoint(out var bindAddress, out var port))
            {
                return;
            }

            var snapshot = _status.GetSnapshot();
            if (snapshot.RemoteOpsRunning && string.Equals(snapshot.RemoteOpsUrl, RemoteOpsUrlText.Text, StringComparison.OrdinalIgnoreCase))
            {
                RemoteOpsPortCheckText.Foreground = FindResource("SuccessText") as Brush;
                RemoteOpsPortCheckText.Text = $"This Node is already listening at {snapshot.RemoteOpsUrl}.";
                return;
            }

            var result = _settings.CheckRemoteOpsPort(bindAddress, port);
            RemoteOpsPortCheckText.Foreground = FindResource(result.Available ? "SuccessText" : "ErrorText") as Brush;
            RemoteOpsPortCheckText.Text = result.Message;
        }

        /// <summary>
        /// Asks the settings service for a free port near the entered one. It is offered only when
        /// the service reports it available and returns a port, and accepting it writes only to the
        /// field, never to stored settings.
        /// </summary>
        private void SuggestRemoteOpsPort_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadRemoteOpsEndpoint(out var bindAddress, out var port))
            {
                return;
            }

            var suggestion = _settings.SuggestRemoteOpsPort(bindAddress, port);
            RemoteOpsPortCheckText.Foreground = FindResource(suggestion.Available ? "InfoText" : "ErrorText") as Brush;
            RemoteOpsPortCheckText.Text = suggestion.Message;

            // With no usable suggestion the service's message stays shown in the error or info
            // colour and nothing else changes.
            if (!suggestion.Available || suggestion.SuggestedPort is not { } suggestedPort)
            {
                return;
            }

            var answer = MessageBox.Show(
                this,
                $"Use port {suggestedPort.ToString(CultureInfo.InvariantCulture)} for Remote Ops?\n\nThis updates the field only. Click Save to persist it.",
                "Use Suggested Port",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            RemoteOpsPortText.Text = suggestedPort.ToString(CultureInfo.InvariantCulture);
            RemoteOpsPortCheckText.Foreground = FindResource("SuccessText") as Brush;
            RemoteOpsPortCheckText.Text = $"Port {suggestedPort.ToString(CultureInfo.InvariantCulture)} selected. Click Save to persist it.";
        }

        /// <summary>
        /// Only the port is validated here; the bind address is passed on as typed for the settings
        /// service to judge.
        /// </summary>
        private bool TryReadRemoteOpsEndpoint(out string bindAddress, out int port)
        {
            bindAddress = RemoteOpsBindText.Text;
            port = 0;
            if (!int.TryParse(RemoteOpsPortText.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                RemoteOpsPortCheckText.Foreground = FindResource("ErrorText") as Brush;
                RemoteOpsPortCheckText.Text = "Remote Ops port must be a number.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the displayed Remote Ops URL from the bind and port fields. The null guard
        /// covers TextChanged firing while InitializeComponent is still creating elements.
        /// </summary>
        private void UpdateConfiguredRemoteOpsUrl()
        {
            if (RemoteOpsUrlText is null)
            {
                return;
            }

            // A port that does not parse, such as an empty field, blanks the URL instead of
            // showing a stale one.
            if (!int.TryParse(RemoteOpsPortText.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                RemoteOpsUrlText.Text = string.Empty;
                return;
            }

            // Any exception from building the URL, for example from a bind address the builder
            // rejects, also blanks the field.
            try
            {
                RemoteOpsUrlText.Text = NodeSettingsService.BuildRemoteOpsUrl(RemoteOpsBindText.Text, port);
            }
            catch
            {
                RemoteOpsUrlText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Empty or whitespace-only text is not copied, so the clipboard keeps its earlier content.
        /// </summary>
        private static void CopyIfPresent(string? text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                Clipboard.SetText(text);
            }
        }

        private void CopyNodeId_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(NodeIdText.Text))
            {
                Clipboard.SetText(NodeIdText.Text);
            }
        }

        /// <summary>
        /// Clears the retained apply result, so a later settings reload does not bring back an
        /// older apply message over this one.
        /// </summary>
        private void CopyControlNodeRecord_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_setupBundles.ExportControlNodeRecordJson());
            _setupBundleApplyResultText = null;
            SetupBundleResultText.Foreground = FindResource("SuccessText") as Brush;
            SetupBundleResultText.Text = "Control node record copied. Paste it into Talletix Control's node configuration.";
        }

        /// <summary>
        /// Builds a new preview from the current text, refreshing the cache, and clears any
        /// retained apply result first.
        /// </summary>
        private void PreviewSetupBundle_Click(object sender, RoutedEventArgs e)
        {
            _setupBundleApplyResultText = null;
            var preview = PreviewSetupBundle();
            ShowSetupBundlePreview(preview);
        }

        /// <summary>
        /// Reuses the cached preview when the text is unchanged and previews afresh otherwise. The
        /// preview is shown, then confirmed in a dialog with the same formatted text, then applied.
        /// A failed preview stops before the dialog.
        /// </summary>
        private void ApplySetupBundle_Click(object sender, RoutedEventArgs e)
        {
            var preview = _setupBundlePreviewSource == SetupBundleText.Text
                ? _setupBundlePreview
                : PreviewSetupBundle();
            // The cached field is nullable, so this check covers reuse of an empty cache.
            if (preview is null)
            {
                return;
            }

            ShowSetupBundlePreview(preview);
            if (!preview.Success)
            {
                return;
            }

            if (!_dialogs.ConfirmApplySetupBundle(this, FormatSetupBundlePreview(preview)))
            {
                return;
            }

            // Apply receives the confirmed preview object, not the raw text, so exactly what was
            // shown is what gets applied.
            var result = _setupBundles.Apply(preview);
            if (!result.Success)
            {
                // A failed apply is retained as an error, so a later LoadSettings shows it again
                // in red.
                _setupBundleApplyResultText = result.Summary;
                _setupBundleApplyResultIsError = true;
                SetupBundleResultText.Foreground = FindResource("ErrorText") as Brush;
                SetupBundleResultText.Text = result.Summary;
                return;
            }

            _activity.Info("Node setup bundle applied.", "Settings");
            // The result is retained before LoadSettings, because the reload reads these two
            // fields to repaint the result label.
            _setupBundleApplyResultText = result.Summary;
            _setupBundleApplyResultIsError = false;
            LoadSettings();
            RefreshStatus();
            SetupBundleResultText.Foreground = FindResource("SuccessText") as Brush;
            SetupBundleResultText.Text = result.Summary;
        }

        /// <summary>
        /// Records the source text together with the preview, so ApplySetupBundle_Click can tell
        /// whether the text has changed since.
        /// </summary>
        private NodeSetupBundlePreview PreviewSetupBundle()
        {
            _setupBundlePreviewSource = SetupBundleText.Text;
            _setupBundlePreview = _setupBundles.PreviewImport(SetupBundleText.Text);
            return _setupBundlePreview;
        }

        private void ShowSetupBundlePreview(NodeSetupBundlePreview preview)
        {
            SetupBundleResultText.Foreground = FindResource(preview.Success ? "InfoText" : "ErrorText") as Brush;
            SetupBundleResultText.Text = FormatSetupBundlePreview(preview);
        }

        /// <summary>
        /// Lists Errors, Warnings and Changes, each only when it has entries. A change reads like
        /// "- NodeName: a -&gt; b [apply] (note)", or "[skip]" when it will not apply. A preview
        /// with neither changes nor errors gives "No setting changes in this bundle.", and Trim
        /// drops the final line break that AppendLine adds.
        /// </summary>
        private static string FormatSetupBundlePreview(NodeSetupBundlePreview preview)
        {
            var result = new StringBuilder();
            if (preview.Errors.Count > 0)
            {
                result.AppendLine("Errors:");
                foreach (var error in preview.Errors)
                {
                    result.AppendLine($"- {error}");
                }
            }

            if (preview.Warnings.Count > 0)
            {
                result.AppendLine("Warnings:");
                foreach (var warning in preview.Warnings)
                {
                    result.AppendLine($"- {warning}");
                }
            }

            if (preview.Changes.Count > 0)
            {
                result.AppendLine("Changes:");
                foreach (var change in preview.Changes)
                {
                    var action = change.WillApply ? "apply" : "skip";
                    var note = string.IsNullOrWhiteSpace(change.Note) ? string.Empty : $" ({change.Note})";
                    result.AppendLine($"- {change.Field}: {change.CurrentValue} -> {change.ImportedValue} [{action}]{note}");
                }
            }
            else if (preview.Errors.Count == 0)
            {
                result.AppendLine("No setting changes in this bundle.");
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// The handler is async void to fit the event signature; the endpoint result is reported in
        /// the label, not returned.
        /// </summary>
        private async void TestDashboardStatus_Click(object sender, RoutedEventArgs e)
        {
            await TestEndpointAsync("Dashboard status", DashboardStatusUrlText.Text, false);
        }

        private async void TestRemoteOpsHealth_Click(object sender, RoutedEventArgs e)
        {
            await TestEndpointAsync("Remote Ops health", RemoteOpsHealthUrlText.Text, true);
        }

        private async void TestRemoteOpsSchema_Click(object sender, RoutedEventArgs e)
        {
            await TestEndpointAsync("Remote Ops schema", RemoteOpsSchemaUrlText.Text, true);
        }

        /// <summary>
        /// Runs one GET against an endpoint and reports the outcome in the result label. It first
        /// checks the setup snapshot, so no request is sent while Remote Ops is disabled or not
        /// listening. The dashboard test skips the disabled check but still needs Remote Ops to be
        /// running.
        /// </summary>
        private async Task TestEndpointAsync(string label, string url, bool requiresRemoteOps)
        {
            var setup = _setup.GetSnapshot();
            EndpointTestResultText.Foreground = FindResource("TextSecondary") as Brush;

            if (requiresRemoteOps && !setup.RemoteOpsEnabled)
            {
                EndpointTestResultText.Text = $"{label}: Remote Ops is disabled; {url} is not listening.";
                return;
            }

            // With requiresRemoteOps false and Remote Ops disabled, this branch gives the
            // hosted-API-disabled text.
            if (!setup.RemoteOpsRunning)
            {
                EndpointTestResultText.Text = setup.RemoteOpsEnabled
                    ? $"{label}: Remote Ops is enabled but not currently listening at {setup.RemoteOpsBaseUrl}."
                    : $"{label}: Hosted API is disabled; {url} is not listening.";
                return;
            }

            try
            {
                // Each test uses a short-lived client with a 5 second timeout; running past it
                // surfaces as TaskCanceledException.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await client.GetAsync(url);
                // Any HTTP reply counts as reachable. 2xx codes show in the success colour and
                // others in the warning colour, for example "Remote Ops health: HTTP 503 Service
                // Unavailable (url)".
                EndpointTestResultText.Foreground = response.IsSuccessStatusCode ? FindResource("SuccessText") as Brush : FindResource("WarningText") as Brush;
                EndpointTestResultText.Text = $"{label}: HTTP {(int)response.StatusCode} {response.ReasonPhrase} ({url})";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                EndpointTestResultText.Foreground = FindResource("ErrorText") as Brush;
                EndpointTestResultText.Text = $"{label}: unreachable at {url}. {ex.Message}";
            }
        }

        /// <summary>
        /// Uses the WinForms folder picker. The chosen path only fills the field; Save stores it,
        /// and Cancel leaves the field unchanged.
        /// </summary>
        private void BrowseWorkspace_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select Talletix workspace folder",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                StartupWorkspacePathText.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Same picker flow for the WebView2 profile folder; the choice is stored only on Save.
        /// </summary>
        private void BrowseWebView_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select WebView2 profile folder",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                WebViewDirText.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// A failure to open the folder is shown in the settings validation label instead of being
        /// raised.
        /// </summary>
        private void OpenAppData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _settings.OpenAppDataFolder();
            }
            catch (Exception ex)
            {
                SettingsValidationText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Passes the current runtime snapshot, so the copied summary reflects the status at the
        /// moment of copying.
        /// </summary>
        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_settings.CreateDiagnosticsSummary(_status.GetSnapshot()));
            SettingsValidationText.Foreground = FindResource("SuccessText") as Brush;
            SettingsValidationText.Text = "Diagnostics summary copied.";
        }

        /// <summary>
        /// Each action below calls into its service and then refreshes status right away, so the
        /// Status tab shows the new state without a manual refresh.
        /// </summary>
        private void ShowSurfaces_Click(object sender, RoutedEventArgs e)
        {
            _surfaces.ShowBrowserSurfaces();
            RefreshStatus();
        }

        private void HideSurfaces_Click(object sender, RoutedEventArgs e)
        {
            _surfaces.HideBrowserSurfaces();
            RefreshStatus();
        }

        private void PauseWorkers_Click(object sender, RoutedEventArgs e)
        {
            _lifecycle.PauseWorkers();
            RefreshStatus();
        }

        private void ResumeWorkers_Click(object sender, RoutedEventArgs e)
        {
            _lifecycle.ResumeWorkers();
            RefreshStatus();
        }

        private void StopWorkers_Click(object sender, RoutedEventArgs e)
        {
            _lifecycle.StopWorkers();
            RefreshStatus();
        }

        /// <summary>
        /// The runtime shuts down first, then the browser surfaces are prepared, and then the
        /// application exits. Application.Shutdown marks the dispatcher as shutting down, so the
        /// Closing handler lets this window close instead of hiding it.
        /// </summary>
        private async void ExitNode_Click(object sender, RoutedEventArgs e)
        {
            await _lifecycle.ShutdownAsync();
            _surfaces.PrepareForShutdown();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Every keystroke in the search box rebuilds the log view with the new filter.
        /// </summary>
        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshActivity();
        }

        /// <summary>
        /// Copies only the selected text; an empty selection leaves the clipboard unchanged.
        /// </summary>
        private void CopySelectedActivity_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ActivityText.SelectedText))
            {
                Clipboard.SetText(ActivityText.SelectedText);
            }
        }

        private void CopyAllActivity_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ActivityText.Text))
            {
                Clipboard.SetText(ActivityText.Text);
            }
        }

        /// <summary>
        /// Clears the log in the service, then rebuilds the now-empty view and refreshes status.
        /// </summary>
        private void ClearActivity_Click(object sender, RoutedEventArgs e)
        {
            _activity.Clear();
            RefreshActivity();
            RefreshStatus();
        }
    }
}
