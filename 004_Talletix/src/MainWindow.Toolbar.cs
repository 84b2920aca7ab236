/*
 * Drives the main window's toolbar, menu and status chips. It opens the single-instance operations
 * and monitoring consoles, and toggles the docked panes. It switches the element picker on and off
 * by running scripts in the active browser tab. It connects the recording and playback managers to
 * the step list, the status bar and the console through event handlers that marshal onto the UI
 * thread. It also re-applies settings after the settings dialog closes, waits for the hosted API
 * server before it shows its badge, and creates the one WebView2 environment that every tab
 * shares. On each completed navigation it re-attaches the recorder, notifies script triggers,
 * fires one-time hints and logs the navigation for capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reactive;           // For Unit type
using System.Reactive.Linq;      // For Observable.CombineLatest, ToProperty
using System.Reactive.Disposables; // For CompositeDisposable
using Microsoft.Web.WebView2.Core;
using AvalonDock.Layout;
using Talletix.Panels;
using Talletix.Actions;           // For Update model names
using Newtonsoft.Json;         // For JSON Deserialization
using System.Net.Http;         // For HttpClient
using Microsoft.Extensions.DependencyInjection;
using System.Linq;             // For Select, Where, etc.
using Talletix.Scripting;         // For script execution
using Talletix.Scripting.Html;   // For HtmlScriptPlugin
using Talletix.Scripting.Postgres;        // For PostgresScriptPlugin
using Talletix.Scripting.MongoDb;         // For MongoDbScriptPlugin
using Talletix.Scripting.Elasticsearch;   // For ElasticsearchScriptPlugin
using Talletix.Scripting.S3;      // For S3ScriptPlugin
using Talletix.Data;              // For NetworkCaptureService
using Talletix.Services;          // For SelectorResolverService
using Talletix.Mcp;               // For WorkflowToolProvider (IToolProvider registration)

namespace Talletix;

public partial class MainWindow
{
    /// <summary>
    /// Keeps at most one console window. The window is created on the first call and owned by the
    /// main window, so it stays above it and closes with it.
    /// </summary>
    private void OpenWorkflowOperationsConsole()
    {
        if (_workflowOperationsConsoleWindow == null)
        {
            _workflowOperationsConsoleWindow = new WorkflowOperationsConsoleWindow
            {
                Owner = this
            };
            // Clearing the field when the window closes makes the next call build a fresh window
            // instead of reusing a closed one, which WPF cannot show again.
            _workflowOperationsConsoleWindow.Closed += (_, _) => _workflowOperationsConsoleWindow = null;
        }

        // Initialize runs on every open, including when the window already exists.
        // GetRequiredService throws if the operations service is not registered, while the three
        // GetService lookups may pass null to the window.
        _workflowOperationsConsoleWindow.Initialize(
            _services.GetRequiredService<IWorkflowOperationsService>(),
            _workspaceServices,
            _queueWorkerService,
            _consoleLogger,
            _services.GetService<IOperationalEventBus>(),
            _services.GetService<IWorkflowRecoveryActionService>(),
            _services.GetService<IQueueLedgerConsistencyService>());

        // A window that is already open is only brought to the front, so repeated clicks never
        // stack duplicate windows.
        if (!_workflowOperationsConsoleWindow.IsVisible)
            _workflowOperationsConsoleWindow.Show();
        else
            _workflowOperationsConsoleWindow.Activate();
    }

    /// <summary>
    /// Thin click handler. Opening goes through OpenMonitoringConsole so that the same
    /// show-or-activate logic applies however the console is requested.
    /// </summary>
    private void OpenMonitoringConsole_Click(object sender, RoutedEventArgs e)
    {
        OpenMonitoringConsole();
    }

    /// <summary>
    /// Follows the same single-instance pattern as the workflow operations console. All three
    /// monitoring services are fetched with GetRequiredService, so a missing registration throws
    /// before the window is shown.
    /// </summary>
    private void OpenMonitoringConsole()
    {
        if (_monitoringConsoleWindow == null)
        {
            _monitoringConsoleWindow = new MonitoringConsoleWindow
            {
                Owner = this
            };
            _monitoringConsoleWindow.Closed += (_, _) => _monitoringConsoleWindow = null;
        }

        _monitoringConsoleWindow.Initialize(
            _services.GetRequiredService<IMonitoringTargetService>(),
            _services.GetRequiredService<IMonitoringCampaignService>(),
            _services.GetRequiredService<IMonitoringHistoryService>(),
            _workspaceServices);

        if (!_monitoringConsoleWindow.IsVisible)
            _monitoringConsoleWindow.Show();
        else
            _monitoringConsoleWindow.Activate();
    }

    #region Panel Visibility Toggle Methods
    /// <summary>
    /// Each pane toggle handler only hands its own anchorable to ToggleAnchorable, so all show and
    /// hide behaviour lives in that one helper.
    /// </summary>
    private void ToggleQueueProcessorPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(QueueProcessorAnchorable);
    }

    private void ToggleWorkersPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(WorkersAnchorable);
    }

    private void ToggleMcpHistoryPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(McpHistoryAnchorable);
    }

    private void ToggleApprovalCenterPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(ApprovalCenterAnchorable);
    }

    private void ToggleInterceptPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(InterceptAnchorable);
    }

    private void ToggleHttpClientPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(HttpClientAnchorable);
    }

    private void ToggleTerminalPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(TerminalAnchorable);
    }

    private void ToggleHelpPane_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnchorable(HelpAnchorable);
    }

    /// <summary>
    /// Shows the help pane and navigates to the help topic for the specified pane.
    /// </summary>
    private void ShowHelpForPane(string paneContentId)
    {
        // The pane is shown only when it is hidden or auto-hidden. Setting IsActive afterwards
        // focuses it in both cases, including when it was already visible.
        if (HelpAnchorable.IsHidden || HelpAnchorable.IsAutoHidden)
            HelpAnchorable.Show();
        HelpAnchorable.IsActive = true;

        // A null or empty content id falls back to the help home page instead of a contextual
        // topic.
        if (!string.IsNullOrEmpty(paneContentId))
            _helpPane.ShowContextualHelp(paneContentId);
        else
            _helpPane.ShowHome();
    }
    #endregion

        /// <summary>
        /// Executes the interaction picker script on the specified WebView.
        /// </summary>
        public async Task ExecuteEmbeddedScriptOnWebViewAsync(CoreWebView2? webView, string resourceName)
        {
            // Thin wrapper over the loader. The picker and the recorder re-attachment both inject
            // their resource scripts through it.
            await EmbeddedScriptLoader.InjectScriptAsync(webView, resourceName);
        }

        /// <summary>
        /// Enables element picker mode.
        /// </summary>
        public async Task EnablePickerModeAsync()
        {
            // Picker mode acts only on the active tab. With no active tab the method returns
            // without touching the status bar, so the mode shown stays unchanged.
            var webView = _browserTabManager?.GetActiveWebView();
            if (webView == null) return;

            // Inject the selector script
            await ExecuteEmbeddedScriptOnWebViewAsync(webView, "Talletix.elementSelector.js");

            // The selector script is injected just before this call so that the page has the
            // picker functions in place when enablePickerMode is invoked.
            await webView.ExecuteScriptAsync("window.enablePickerMode()");

            // The status bar switches to Picker mode only after both script calls have finished.
            StatusBar.SetMode(Panels.AppMode.Picker, "Click an element on the page to select it");
        }

        /// <summary>
        /// Disables element picker mode.
        /// </summary>
        public async Task DisablePickerModeAsync()
        {
            // Unlike enabling, disabling does not inject anything. It calls the page function
            // directly, so it relies on the selector script already being present in the active
            // tab.
            var webView = _browserTabManager?.GetActiveWebView();
            if (webView == null) return;

            await webView.ExecuteScriptAsync("window.disablePickerMode()");

            StatusBar.SetMode(Panels.AppMode.Ready);
        }

        /// <summary>
        /// Force disables picker mode with full cleanup of highlights.
        /// </summary>
        public async Task ForceDisablePickerModeAsync()
        {
            // The try block covers both the tab lookup and the script run. Any exception is
            // swallowed so that the status-bar reset below always happens.
            try
            {
                // This runs as a self-contained script rather than calling
                // window.disablePickerMode. The code is wrapped in a function so that its
                // return is valid. It also clears every element whose inline box-shadow contains
                // 'rgba', which can strip page styles that were not set by the picker.
                var cleanupScript = @"

                    (function () {

                    // Disable picker mode

                    window.pickerModeEnabled = false;

                    document.body.style.cursor = '';



                    // Clear picker element highlight

                    if (window.pickerCurrentElement) {

                        window.pickerCurrentElement.style.boxShadow = '';

                        window.pickerCurrentElement = null;

                    }



                    // Clear hover state

                    if (window.clearHoverState) {

                        window.clearHoverState();

                    }



                    // Clear any remaining hover highlights (brute force)

                    document.querySelectorAll('*').forEach(el => {

                        if (el.style.boxShadow && el.style.boxShadow.includes('rgba')) {

                            el.style.boxShadow = '';

                        }

                    });



                    // Clear selection highlights too

                    if (window.selectedElements) {

                        window.selectedElements.forEach(el => el.style.boxShadow = '');

                        window.selectedElements = [];

                    }



                    // Clear the originalStyles map

                    if (window.originalStyles) {

                        window.originalStyles = new Map();

                    }



                    console.log('Picker mode force-disabled with full cleanup');

                    return true;

                    })();

                ";

                // The cleanup script runs only in the active tab. Picker highlights left in other
                // tabs are not touched here.
                var webView = _browserTabManager?.GetActiveWebView();
                if (webView != null)
                {
                    await webView.ExecuteScriptAsync(cleanupScript);
                }
            }
            catch (Exception)
            {
                // If script execution fails, continue with status reset
            }

            // Runs whether the script succeeded, threw, or found no active tab, so the UI always
            // leaves picker mode.
            StatusBar.SetMode(Panels.AppMode.Ready, "Picker mode cancelled");
        }

        /// <summary>
        /// Selects the parent of the currently hovered element.
        /// </summary>
        public async Task SelectParentAsync()
        {
            // Does nothing when there is no active tab. Which element counts as hovered is decided
            // by the page script, not here.
            var webView = _browserTabManager?.GetActiveWebView();
            if (webView != null)
            {
                await webView.ExecuteScriptAsync("window.selectParent()");
            }
        }

        #region Recording & Playback

        /// <summary>
        /// Starts action recording.
        /// </summary>
        private async void StartRecording()
        {
            // async void, so callers such as the menu and button handlers fire it and return
            // immediately.
            await _recordingManager.StartRecordingAsync();
        }

        /// <summary>
        /// Stops action recording.
        /// </summary>
        private async void StopRecording()
        {
            // The steps come back from the recorder when recording stops. They are appended to the
            // step manager in the returned order, after any steps already there, and the step
            // count is then refreshed once.
            var steps = await _recordingManager.StopRecordingAsync();
            foreach (var step in steps)
            {
                _stepManager.Add(step);
            }
            UpdateStepCount();
        }

        /// <summary>
        /// Handles recording state changes.
        /// </summary>
        private void OnRecordingStateChanged(bool isRecording)
        {
            // Dispatcher.Invoke runs the UI update on the UI thread, whichever thread raised the
            // recording event.
            Dispatcher.Invoke(() =>
            {
                // The Record and Stop buttons are kept mutually exclusive, so only one of them is
                // enabled at a time.
                RecordButton.IsEnabled = !isRecording;
                StopRecordButton.IsEnabled = isRecording;

                if (isRecording)
                    StatusBar.SetMode(Panels.AppMode.Recording, "Click elements on the page to record actions");
                else
                    StatusBar.SetMode(Panels.AppMode.Ready);

                SyncRunMenuState();
            });
        }

        /// <summary>
        /// Handles recorded actions.
        /// </summary>
        private void OnActionRecorded(ActionStep step)
        {
            // Only the displayed count is refreshed here. The step itself is added to the step
            // manager when recording stops, not as it is recorded.
            Dispatcher.Invoke(() =>
            {
                UpdateStepCount();
            });
        }

        /// <summary>
        /// Executes the next step in playback.
        /// </summary>
        private async Task ExecuteNextStep()
        {
            // If playback hasn't been started, load steps first
            if (_playbackManager.State.Status == Talletix.Actions.PlaybackStatus.Idle &&
                _stepManager.Steps.Count > 0)
            {
                // Playback is loaded lazily, and only when it is idle and there are steps. ToList
                // snapshots the current steps, so edits made afterwards do not change the loaded
                // sequence until playback returns to Idle. With no steps, the call goes straight
                // to ExecuteNextStepAsync.
                var sequence = new ActionSequence
                {
                    Name = "Current Steps",
                    Steps = _stepManager.Steps.ToList()
                };
                await _playbackManager.LoadSequenceAsync(sequence);
            }

            await _playbackManager.ExecuteNextStepAsync();
        }

        /// <summary>
        /// Skips the current step.
        /// </summary>
        private void SkipCurrentStep()
        {
            // The step count is refreshed right after skipping so that the status bar follows the
            // new position.
            _playbackManager.SkipCurrentStep();
            UpdateStepCount();
        }

        /// <summary>
        /// Retries the current step.
        /// </summary>
        private async void RetryCurrentStep()
        {
            // async void, so the retry runs in the background. Status updates reach the UI through
            // OnPlaybackStateChanged.
            await _playbackManager.RetryCurrentStepAsync();
        }

        /// <summary>
        /// Restarts the current queue job from the beginning.
        /// </summary>
        private void RestartPlayback()
        {
            // Restart is followed by a count refresh so that the status bar does not keep showing
            // the old position.
            _playbackManager.Restart();
            UpdateStepCount();
        }

        /// <summary>
        /// Handles playback state changes.
        /// </summary>
        private void OnPlaybackStateChanged(PlaybackState state)
        {
            Dispatcher.Invoke(() =>
            {
                // CurrentStepIndex is zero-based, so index 0 with 5 steps shows as step 1 of 5.
                // The total comes from the step manager, not from the loaded sequence.
                StatusBar.SetStepCount(state.CurrentStepIndex + 1, _stepManager.Steps.Count);

                // Each playback status maps to a status-bar mode and hint. Completed and Error
                // both return the bar to Ready with different messages, and any other status falls
                // to Ready with no message.
                switch (state.Status)
                {
                    case Talletix.Actions.PlaybackStatus.Running:
                        StatusBar.SetMode(Panels.AppMode.Playback, $"Executing step {state.CurrentStepIndex + 1}");
                        break;
                    case Talletix.Actions.PlaybackStatus.WaitingUser:
                        StatusBar.SetMode(Panels.AppMode.WaitingUser, "Press Space to continue, S to skip, R to retry");
                        break;
                    case Talletix.Actions.PlaybackStatus.Completed:
                        StatusBar.SetMode(Panels.AppMode.Ready, "Playback completed");
                        break;
                    case Talletix.Actions.PlaybackStatus.Error:
                        // The last error text is appended as given. A null LastError produces the
                        // message with nothing after the colon.
                        StatusBar.SetMode(Panels.AppMode.Ready, "Step failed: " + state.LastError);
                        break;
                    default:
                        StatusBar.SetMode(Panels.AppMode.Ready);
                        break;
                }

                // Update menu item enabled states
                SyncRunMenuState();
            });
        }

        /// <summary>
        /// Handles wait progress updates.
        /// </summary>
        private void OnWaitProgressChanged(WaitProgress progress)
        {
            Dispatcher.Invoke(() =>
            {
                // Example: a progress report with ElapsedMs 1500 shows "Waiting: <condition>
                // (1500ms)" in the context area of the status bar.
                StatusBar.SetContext($"Waiting: {progress.Condition} ({progress.ElapsedMs}ms)");
            });
        }

        private void SyncRunMenuState()
        {
        }
        #endregion
        #region Menu Event Handlers
        private void InitializeWorkflows()
        {
            ((ActionPlaybackManager)_playbackManager).PromiseTimeoutMinutes = _appSettings.Get<int>("ScriptPromiseTimeoutMinutes", 1440);
            // The logger is assigned to the input service before that service is handed to
            // playback, so playback never uses it without a logger.
            _cdpInputService.Logger = _consoleLogger;
            _playbackManager.InputService = _cdpInputService;

            // Wire up recording events
            _recordingManager.RecordingStateChanged += OnRecordingStateChanged;
            // Recording events drive the button states and the live step count through the
            // handlers above.
            _recordingManager.StepRecorded += OnActionRecorded;

            // Wire up playback events
            _playbackManager.StateChanged += OnPlaybackStateChanged;
            _playbackManager.WaitProgressChanged += OnWaitProgressChanged;
            // Console messages from playback are forwarded to the console with their level. The
            // lambda does not switch threads itself, so AppendToConsole is called on whatever
            // thread raises the event.
            _playbackManager.ConsoleMessage += (level, msg) => AppendToConsole(level, msg);

            // Wire sequence storage repository for loop sub-sequence runs
            _playbackManager.SequenceRepository = _sequenceStorage.Repository;

            // Wire browser injection services
            _playbackManager.Llm = _llmProvider;
            ((ActionPlaybackManager)_playbackManager).BrowserAutomation = new Talletix.Scripting.BrowserAutomationService(
                _scriptExecutorService,
                _cdpInputService,
                _ocrService,
                _uiDispatcher,
                _browserTabManager,
                _browserTabManager,
                _browserTabManager);

            // Bind playback view model
            _playbackViewModel.BindToSteps(_stepManager.Steps);

            // Wire discovery execution events to console
            _listingDiscovery.ConsoleMessage += (level, msg) => AppendToConsole(level, msg);
            // Discovery reports progress and console output through the same channels as playback.
            _listingDiscovery.ProgressChanged += OnDiscoveryProgressChanged;

            // Wire validation execution events
            _jobValidation.ProgressChanged += OnJobValidationProgressChanged;
            // Validation completion and queue exhaustion each have their own handler, separate
            // from progress updates.
            _jobValidation.JobCompleted += OnJobCompleted;
            _jobValidation.QueueExhausted += OnQueueExhausted;

            // Initial UI state
            UpdateStepCount();
        }

        // Menu click handlers - delegate to button handlers
        private void MenuStartRecording_Click(object sender, RoutedEventArgs e) => StartRecording();
        /// <summary>
        /// Menu items and toolbar buttons share StartRecording and StopRecording, so both paths
        /// behave the same.
        /// </summary>
        private void MenuStopRecording_Click(object sender, RoutedEventArgs e) => StopRecording();

        // Run menu handlers - delegate to ViewModel commands
        private void MenuPlay_Click(object sender, RoutedEventArgs e) => _playbackViewModel?.PlayCommand.Execute(null);
        private void MenuPause_Click(object sender, RoutedEventArgs e) => _playbackViewModel?.PauseCommand.Execute(null);
        /// <summary>
        /// Stop resets the playback manager directly, while Play and Pause go through the view
        /// model commands. Because of the null-conditional, Play and Pause do nothing if the view
        /// model is null.
        /// </summary>
        private void MenuStopPlayback_Click(object sender, RoutedEventArgs e) => _playbackManager.Reset();
        /// <summary>
        /// async void lambda. An exception thrown from the next step is not caught here.
        /// </summary>
        private async void MenuNextStep_Click(object sender, RoutedEventArgs e) => await ExecuteNextStep();
        private void MenuSkipStep_Click(object sender, RoutedEventArgs e) => SkipCurrentStep();
        /// <summary>
        /// Fires the retry without waiting for it to finish.
        /// </summary>
        private void MenuRetryStep_Click(object sender, RoutedEventArgs e) => RetryCurrentStep();

        /// <summary>
        /// The toolbar buttons reuse the menu's recording entry points.
        /// </summary>
        private void Record_Click(object sender, RoutedEventArgs e) => StartRecording();
        private void StopRecord_Click(object sender, RoutedEventArgs e) => StopRecording();

        /// <summary>
        /// async void handler, so failures are caught here and shown in an error message box
        /// instead of escaping the event.
        /// </summary>
        private async void NewTab_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _browserTabManager.CreateTabAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to create tab: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog is modal, so the Apply calls below run only after the dialog closes.
            var dialog = new SettingsWindow(_appSettings, _aiSettingsRepo, _whisperService, _hostedApiServer, _launchOptions) { Owner = this };
            // The settings are re-applied unconditionally, whether the dialog was confirmed or
            // cancelled.
            dialog.ShowDialog();

            // Apply settings after dialog closes
            ApplyTtsSettings();
            // Settings are applied in a fixed order: TTS, LLM, MCP, then Whisper. Whisper always
            // runs with isStartup false here, so the auto-load setting is ignored after a settings
            // change.
            ApplyLlmSettings();
            ApplyMcpSettings();
            ApplyWhisperSettings();
        }

        /// <summary>
        /// Applies Whisper settings from app settings.
        /// </summary>
        private void ApplyWhisperSettings(bool isStartup = false)
        {
            // Skip auto-loading during startup if the setting is disabled
            if (isStartup && !_appSettings.Get<bool>("AutoLoadWhisperOnStartup", true))
            {
                // At startup with auto-load turned off (the setting defaults to true when absent),
                // only the voice button is refreshed and no model is loaded.
                UpdateVoiceButtonState();
                return;
            }

            // A model is loaded only when the configured path is non-blank and the file exists.
            // Otherwise the voice button is simply refreshed.
            var modelPath = _appSettings.Get("WhisperModelPath");
            if (!string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath))
            {
                // If already loaded, skip
                if (_whisperService.LoadedModelPath == modelPath && _whisperService.IsLoaded)
                {
                    // A model that is already loaded from the same path is not reloaded, which
                    // avoids reloading the model every time the settings dialog is closed.
                    UpdateVoiceButtonState();
                    return;
                }

                // The load runs on a thread pool task that is not awaited, so the caller returns
                // at once. A failure is written to the console as an ERROR line, and this branch
                // does not refresh the button.
                Task.Run(async () =>
                {
                    try
                    {
                        await _whisperService.LoadModelAsync(modelPath);
                    }
                    catch (Exception ex)
                    {
                        AppendToConsole("ERROR", "[Whisper] Model load failed: " + ex.Message);
                    }
                });
            }
            else
            {
                UpdateVoiceButtonState();
            }
        }

        private void UpdateVoiceButtonState()
        {
            // The states are checked in order: loading, then listening, then loaded, then not
            // loaded. The method sets WPF controls directly, so it has to run on the UI thread.
            if (_whisperService.IsLoading)
            {
                VoiceButton.Content = "⌛ Loading...";
                VoiceButton.IsEnabled = false;
                VoiceButton.Opacity = 0.7;
                VoiceLevelBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                VoiceButton.IsEnabled = true;
                VoiceButton.Opacity = 1.0;

                if (_voiceService.IsListening)
                {
                    VoiceButton.Content = "🔴 Stop";
                    // The listening state returns early, so the level bar stays visible and the
                    // mode stays Listening instead of being reset below.
                    VoiceButton.Background = new SolidColorBrush(Color.FromRgb(255, 59, 48));
                    VoiceLevelBar.Visibility = Visibility.Visible;
                    StatusBar.SetMode(Panels.AppMode.Listening);
                    return;
                }
                else if (_whisperService.IsLoaded)
                {
                    VoiceButton.Content = "🎙 Voice";
                    VoiceButton.Background = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                }
                else
                {
                    VoiceButton.Content = "🎙 Load Voice";
                    VoiceButton.Background = new SolidColorBrush(Color.FromRgb(68, 68, 68));
                }

                // Every non-listening state hides the level bar, zeroes its value and returns the
                // status bar to Ready.
                VoiceLevelBar.Visibility = Visibility.Collapsed;
                VoiceLevelBar.Value = 0;
                StatusBar.SetMode(Panels.AppMode.Ready);
            }
        }

        private async Task UpdateHostedApiUiWhenReadyAsync()
        {
            // Polls up to 80 times at 250 ms, so it waits at most about 20 seconds for the server
            // to report that it is running.
            for (var i = 0; i < 80 && !_hostedApiServer.IsRunning; i++)
            {
                await Task.Delay(250);
            }

            if (!_hostedApiServer.IsRunning)
            {
                // If the server never starts within that time, the method returns quietly: the
                // badge stays hidden and no handlers are attached.
                return;
            }

            Dispatcher.Invoke(() =>
            {
                McpStatusBadge.Visibility = Visibility.Visible;
                UpdateMcpTooltip();
                // The tooltip is rebuilt on the UI thread whenever the set of tools trusted for
                // the session changes.
                _mcpToolApproval.SessionTrustChanged += _ => Dispatcher.Invoke(UpdateMcpTooltip);
                // Hook "first tool approval dialog shows" so we can fire the gentle
                // tool-approval-tip hint on the user's first ever approval prompt —
                // earlier and more specific than a generic startup hint.
                _mcpToolApproval.ApprovalRequestPresented += () =>
                {
                    // A null marker key means the hint has never fired. The marker is written
                    // before the hint is scheduled, so a second approval prompt cannot fire it
                    // again.
                    if (_appSettings.Get("Hint_tool-approval-tip_Fired") is null)
                    {
                        _appSettings.Set("Hint_tool-approval-tip_Fired", "1");
                        // Defer so the dialog has time to render first
                        Dispatcher.BeginInvoke(new Action(() => _hintService.TriggerHint("tool-approval-tip")));
                    }
                };
                // Changes to the session domains also refresh the tooltip, because it reports
                // their count.
                _domainWhitelistService.SessionDomainChanged += _ => Dispatcher.Invoke(UpdateMcpTooltip);

                // MCP server is now ready — fire the mcp-enabled hint exactly once per
                // install.
                if (_appSettings.Get("Hint_mcp-enabled_Fired") is null)
                {
                    // Same once-only pattern: the stored marker is set first, then the hint is
                    // triggered.
                    _appSettings.Set("Hint_mcp-enabled_Fired", "1");
                    _hintService.TriggerHint("mcp-enabled");
                }
            });
        }
        /// <summary>
        /// Updates the toolbar workspace status chips.
        /// </summary>
        private void UpdateToolbarChips()
        {
            // With no open workspace all three chips are hidden and the worker refresh timer is
            // stopped.
            if (_currentWorkspace == null)
            {
                TriggerChip.Visibility = Visibility.Collapsed;
                WorkerChip.Visibility = Visibility.Collapsed;
                ViewChip.Visibility = Visibility.Collapsed;
                _workerChipTimer.Stop();
                return;
            }

            // Trigger count
            var triggerCount = _scriptEventDispatcher?.TriggerCount ?? 0;
            // The trigger count is treated as 0 when there is no script event dispatcher, which
            // hides the chip.
            TriggerChip.Visibility = triggerCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            TriggerChipText.Text = $"⚡ {triggerCount}";

            // Worker count and status
            var workerCount = _queueWorkerService?.Definitions.Count ?? 0;
            if (workerCount > 0)
            {
                WorkerChip.Visibility = Visibility.Visible;
                // The null-forgiving operator holds here because a null service gives a worker
                // count of 0, and then this branch is never reached. Active workers are summed
                // across all status entries.
                var activeWorkers = _queueWorkerService!.GetStatus().Sum(s => s.ActiveWorkers);
                // Example: 3 worker definitions with 2 active show "⚙ 3 (2▶)". With none active
                // the chip shows "⚙ 3".
                WorkerChipText.Text = activeWorkers > 0
                    ? $"⚙ {workerCount} ({activeWorkers}▶)"
                    : $"⚙ {workerCount}";

                // Start timer when workers are active
                if (activeWorkers > 0)
                    _workerChipTimer.Start();
            }
            else
            {
                WorkerChip.Visibility = Visibility.Collapsed;
            }

            // View count: workspace + current workflow
            var viewCount = _currentWorkspace.GetViewFiles().Count();
            // Example: 2 workspace views plus 1 view for the active workflow show "📋 3". Workflow
            // views are counted only while a workflow is active.
            if (_activeWorkflowName != null)
                viewCount += _currentWorkspace.GetWorkflowViewFiles(_activeWorkflowName).Count();
            ViewChip.Visibility = viewCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            ViewChipText.Text = $"📋 {viewCount}";
        }

        /// <summary>
        /// Updates only the worker chip's active status (called by the 3-second timer).
        /// </summary>
        private void UpdateWorkerChipStatus()
        {
            // The timer tick can still arrive after the service or workspace is gone, so it
            // returns without touching the chip.
            if (_queueWorkerService == null || _currentWorkspace == null)
                return;

            var workerCount = _queueWorkerService.Definitions.Count;
            if (workerCount == 0)
            {
                // With no worker definitions there is nothing to track, so the timer stops itself.
                _workerChipTimer.Stop();
                return;
            }

            var statuses = _queueWorkerService.GetStatus();
            var activeWorkers = statuses.Sum(s => s.ActiveWorkers);
            WorkerChipText.Text = activeWorkers > 0
                ? $"⚙ {workerCount} ({activeWorkers}▶)"
                : $"⚙ {workerCount}";

            // Stop timer when no active workers
            if (activeWorkers == 0)
                _workerChipTimer.Stop();
        }

        private void TriggerChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each chip opens a related pane with show set to true, so clicking a chip reveals the
            // pane rather than toggling it closed.
            ToggleAnchorable(WorkspaceAnchorable, show: true);
        }

        private void WorkerChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ToggleAnchorable(WorkersAnchorable, show: true);
        }

        private void ViewChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ToggleAnchorable(QueueProcessorAnchorable, show: true);
        }

        private void UpdateMcpTooltip()
        {
            var sessionTools = _mcpToolApproval.GetSessionTrustedTools();
            // The tooltip always starts with the local SSE endpoint on the server's port. The
            // approval lines are added only when their counts are above zero, so 2 trusted tools
            // and no domains give two lines in total.
            var tooltip = $"MCP server running on http://127.0.0.1:{_hostedApiServer.Port}/sse";
            if (sessionTools.Count > 0)
                tooltip += $"\n{sessionTools.Count} tool(s) approved for session";

            var sessionDomains = _domainWhitelistService.GetSessionDomains();
            if (sessionDomains.Count > 0)
                tooltip += $"\n{sessionDomains.Count} domain(s) approved for session";

            McpStatusBadge.ToolTip = tooltip;
        }

        #endregion

        #region WebView

        /// <summary>
        /// Initializes WebView2 and sets up event handlers.
        /// </summary>
        private void InitializeWebView()
        {
            try
            {
                // The tab manager receives the environment factory rather than an environment, so
                // the environment is created on demand when tabs are built.
                _browserTabManager.Initialize(GetOrCreateWebViewEnvironmentAsync);
                _browserTabManager.TabInitialized += OnTabInitialized;
                _browserTabManager.TabClosing += OnTabClosing;

                // Connect script event dispatcher to tab manager
                _browserTabManager.TabCreated += tab =>
                {
                    // The dispatcher is dereferenced with null-conditionals because it may not
                    // exist when tab events fire.
                    _scriptEventDispatcher?.HandleTabCreated(tab.Id);
                };
                _browserTabManager.TabClosed += tabId =>
                {
                    _scriptEventDispatcher?.HandleTabClosed(tabId);
                };

                // Notify script dispatcher when active tab changes (for TabActivated triggers
                // and for satisfying onTabActivated() awaits in running scripts)
                _browserTabManager.ActiveTabChanged += tabId =>
                {
                    // Active-tab changes are forwarded so that TabActivated triggers and pending
                    // onTabActivated() awaits in scripts can proceed.
                    _scriptEventDispatcher?.HandleTabActivated(tabId);
                };

                // Update UI when WebSocket tasks end (status transitions to Completed/Failed)
                _scriptTaskManager.TaskStatusChanged += OnScriptTaskEnded;

                // Initialize tab sync service
                _tabSyncService.Initialize(FindAllDocumentPanes);

                // The layout service gets delegates instead of a tab list, so it always reads the
                // current tabs and can activate one by id.
                _layoutService.Initialize(DockingManager,
                    () => _browserTabManager.GetAllTabs(),
                    tabId => _browserTabManager.SetActiveTab(tabId));

            }
            catch (Exception ex)
            {
                // Any failure during browser setup becomes an error notification instead of an
                // unhandled exception.
                _notificationService.Add(Models.NotificationType.Error, "Error", $"Failed to initialize browser: {ex.Message}");
            }
        }

        /// <summary>
        /// Restores tabs from saved session state.
        /// </summary>
        private async Task RestoreTabsFromStateAsync(List<BrowserTabState> tabStates)
        {
            // A non-empty saved state restores those tabs. An empty list produces one default tab
            // on about:blank, so the window never starts with no tabs.
            if (tabStates.Count > 0)
            {
                await _browserTabManager.RestoreTabsAsync(tabStates);
            }
            else
            {
                // Create a default tab if no tabs exist
                var tab = await _browserTabManager.CreateTabAsync("Tab #0");
                var webView = _browserTabManager.GetWebViewForTab(tab.Id);
                webView?.Navigate("about:blank");
            }
        }

        /// <summary>
        /// Gets or creates the shared WebView2 environment for all tabs.
        /// </summary>
        private async Task<CoreWebView2Environment> GetOrCreateWebViewEnvironmentAsync()
        {
            // The environment is created on the first call and cached in the field. Later calls
            // return the same instance, so every tab shares one user data folder and one set of
            // browser arguments.
            if (_webViewEnvironment == null)
            {
                var userDataFolder = _launchOptions.EffectiveWebViewUserDataDirectory;

                if (!string.IsNullOrWhiteSpace(userDataFolder))
                {
                    // Directory.CreateDirectory does nothing when the folder already exists. A
                    // blank path skips it and is passed on unchanged.
                    Directory.CreateDirectory(userDataFolder);
                }

                var additionalBrowserArguments = _launchOptions.WebViewAdditionalBrowserArguments;
                // Options are built only when extra browser arguments are set. Null options give
                // WebView2 its defaults.
                CoreWebView2EnvironmentOptions? environmentOptions = string.IsNullOrWhiteSpace(additionalBrowserArguments)
                    ? null
                    : new CoreWebView2EnvironmentOptions(additionalBrowserArguments);

                // A null browser executable folder tells WebView2 to use the installed runtime.
                _webViewEnvironment = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    environmentOptions);

                if (_launchOptions.AutomationEnabled)
                {
                    // A missing CDP port is logged as "disabled". The log line is written only in
                    // automation mode.
                    var cdp = _launchOptions.CdpPort?.ToString() ?? "disabled";
                    _consoleLogger.Log("INFO", $"[Automation] WebView2 environment ready; CDP port: {cdp}; user data: {userDataFolder}");
                }
            }

            return _webViewEnvironment;
        }

        /// <summary>
        /// Handles navigation completion to re-attach recorder if recording.
        /// </summary>
        private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only CoreWebView2 senders are handled; any other sender is ignored.
            if (sender is not CoreWebView2 coreWebView)
                return;

            // A new document does not keep the scripts injected into the previous page, so while
            // recording, the helpers and the recorder are injected again and the recorder is
            // restarted after both have loaded.
            if (_recordingManager.IsRecording)
            {
                await ExecuteEmbeddedScriptOnWebViewAsync(coreWebView, "Talletix.domUtils.js");
                await ExecuteEmbeddedScriptOnWebViewAsync(coreWebView, "Talletix.actionRecorder.js");
                await coreWebView.ExecuteScriptAsync("window.__actionRecorder.start()");
            }

            // Notify script execution manager of navigation (existing trigger system)
            if (_scriptEventDispatcher != null)
            {
                var url = coreWebView.Source;
                var tabInfo = _browserTabManager?.GetTabForWebView(coreWebView);
                // Triggers and DOM mutation observers are set up only for a known tab with a
                // non-empty URL. The observers are injected after the dispatcher has been
                // notified.
                if (tabInfo != null && !string.IsNullOrEmpty(url))
                {
                    _scriptEventDispatcher.HandleNavigationCompleted(url, tabInfo.Id);
                    await InjectDomMutationObservers(coreWebView, tabInfo.Id, url);
                }
            }

            // Fire first-navigation hint exactly once on the first real (non-blank)
            // page navigation across all tabs. Disclosure: "first browser window opens."
            if (coreWebView != null && _appSettings.Get("Hint_first-navigation_Fired") is null)
            {
                var src = coreWebView.Source;
                // Blank and about:blank sources do not count, so the default tab's empty page
                // never uses up the first-navigation hint.
                if (!string.IsNullOrEmpty(src) && src != "about:blank")
                {
                    _appSettings.Set("Hint_first-navigation_Fired", "1");
                    _hintService.TriggerHint("first-navigation");
                }
            }

            // Record navigation for network capture
            if (_networkCaptureService != null && coreWebView != null)
            {
                var tabInfo = _browserTabManager?.GetTabForWebView(coreWebView);
                if (tabInfo != null)
                {
                    // Every completed navigation in a known tab is logged with a UTC timestamp.
                    // The status code is 200 on success, and otherwise it is the numeric value of
                    // the WebErrorStatus.
                    _networkCaptureService.RecordNavigation(new Talletix.Data.NavigationEntry
                    {
                        Url = coreWebView.Source,
                        Title = coreWebView.DocumentTitle,
                        TabId = tabInfo.Id,
                        TabName = tabInfo.Name,
                        Timestamp = DateTime.UtcNow,
                        HttpStatusCode = e.IsSuccess ? 200 : (int)e.WebErrorStatus,
                        NavigationType = Talletix.Data.NavigationType.Reload
                    });
                }
            }
        }
        #endregion
    }
