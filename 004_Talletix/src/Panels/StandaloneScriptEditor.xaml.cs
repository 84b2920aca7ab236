/*
 * Hosts a script editor that loads, edits, saves and reloads script files and runs them through a
 * pluggable script engine, either normally, under a debugger, or as a background task. LoadScript
 * or NewScratchpad binds a ScriptFile. ExecuteScript then preprocesses the editor text and picks
 * an engine by file name. It either hands the combined source to the task manager or runs it
 * directly, and maps error line numbers back to the original files. The fields _isExecuting,
 * _executionCts, _engine and _activeTaskId tie the run, stop and debug-step handlers together for
 * the length of one run. A lazily built API reference tree with search and double-click insertion
 * sits beside the editor, and font size and word wrap are stored through the settings repository.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Data;
using Talletix.Scripting;
using Microsoft.Win32;
using MdXaml;
using System.Windows.Media;
using System.Windows.Documents;

namespace Talletix.Panels
{
    public partial class StandaloneScriptEditor : UserControl
    {
        /// <summary>
        /// Script currently bound to the editor. It is null until LoadScript or NewScratchpad runs,
        /// and while it is null IsDirty is false and Save and Reload return without doing anything.
        /// </summary>
        private ScriptFile? _scriptFile;
        /// <summary>
        /// Workspace for the bound script. When it is present along with a file, runs preprocess
        /// that file against it, and Save As opens in its scripts folder.
        /// </summary>
        private Workspace? _workspace;
        private AppSettingsRepository? _appSettings;
        private readonly ScriptPreprocessor _preprocessor = new();
        /// <summary>
        /// Engine for the run in progress. ExecuteScript creates it and its finally block disposes
        /// and clears it, so the step and stop handlers act on it only while a run is active.
        /// </summary>
        private IScriptEngine? _engine;
        /// <summary>
        /// Cancellation source for the current run, replaced at the start of each run. Its token
        /// goes to the context and the engine, and StopExecution or a direct-run timeout cancels
        /// it.
        /// </summary>
        private CancellationTokenSource? _executionCts;
        /// <summary>
        /// Stops a second run from starting while one is in progress, for example when F5 is
        /// pressed twice.
        /// </summary>
        private bool _isExecuting;
        private bool _isDebugging;
        /// <summary>
        /// Id the task manager returned for a background run, kept so StopExecution can stop that
        /// task. It is cleared when the run ends.
        /// </summary>
        private string? _activeTaskId;
        /// <summary>
        /// Set once the API tree has been built, so later openings of the panel reuse the same
        /// items.
        /// </summary>
        private bool _apiPanelPopulated;

        /// <summary>
        /// Execution timeout in minutes for promises and background tasks.
        /// Default is 1440 (24 hours). Set to 0 for no timeout.
        /// </summary>
        public int PromiseTimeoutMinutes { get; set; } = 1440;

        /// <summary>Application settings repository for persisting preferences.</summary>
        public AppSettingsRepository? AppSettings
        {
            // Assigning a repository applies its stored font size and word wrap at once. Assigning
            // null only clears the field.
            set
            {
                _appSettings = value;
                if (value != null)
                    LoadEditorPreferences();
            }
        }

        /// <summary>Event raised when the script content changes.</summary>
        public event EventHandler? ContentChanged;

        /// <summary>Event raised when the file is saved.</summary>
        public event EventHandler? FileSaved;

        /// <summary>Event raised when script execution starts.</summary>
        public event EventHandler<string>? ExecutionStarted;

        /// <summary>Event raised when script execution completes.</summary>
        public event EventHandler<ScriptExecutionResult>? ExecutionCompleted;

        /// <summary>Gets the underlying script file.</summary>
        public ScriptFile? ScriptFile => _scriptFile;

        /// <summary>Gets whether the content has unsaved changes.</summary>
        public bool IsDirty => (_scriptFile?.IsDirty == true) || (_scriptFile != null && _scriptFile.Content != Editor.Text);

        /// <summary>Gets or sets the function to create script context.</summary>
        public Func<ScriptContext?>? GetScriptContext { get; set; }

        /// <summary>Gets or sets the task manager for background execution.</summary>
        public ScriptTaskManager? TaskManager { get; set; }

        /// <summary>Gets or sets the language-pluggable engine registry.</summary>
        public ScriptLanguageEngineRegistry? EngineRegistry { get; set; }

        /// <summary>Gets or sets the notification service for error reporting.</summary>
        public Talletix.Services.NotificationService? NotificationService { get; set; }

        /// <summary>
        /// Wires editor events and keyboard shortcuts. The preview handler on the control sees keys
        /// before the embedded editor does.
        /// </summary>
        public StandaloneScriptEditor()
        {
            InitializeComponent();

            // Set default language
            Editor.Language = ScriptLanguage.JavaScript;

            // Wire up events
            Editor.TextChanged += (s, e) =>
            {
                // On every edit, dirty state is recomputed by comparing the editor text with the
                // file's content, and then listeners are notified.
                UpdateDirtyState();
                ContentChanged?.Invoke(this, EventArgs.Empty);
            };

            Editor.CaretPositionChanged += (line, col) =>
            {
                CursorPositionText.Text = $"Ln {line}, Col {col}";
            };

            // Zoom changes made inside the editor update the percentage label and are stored as
            // text under EditorFontSize, so LoadEditorPreferences can restore them.
            Editor.FontSizeChanged += size =>
            {
                UpdateZoomDisplay(size);
                _appSettings!.Set("EditorFontSize", size.ToString());
            };

            // Keyboard shortcuts
            PreviewKeyDown += Editor_PreviewKeyDown;
        }

        /// <summary>Loads a script file into the editor.</summary>
        public void LoadScript(ScriptFile script, Workspace? workspace = null)
        {
            // Binding a script also replaces the workspace. The editor language is left as it was,
            // unlike NewScratchpad, which picks one from the extension.
            _scriptFile = script;
            _workspace = workspace;

            Editor.Text = script.Content;
            FileNameText.Text = script.Name;
            UpdateDirtyState();
        }

        /// <summary>Creates a new scratchpad.</summary>
        public void NewScratchpad(string suggestedName = "scratchpad.js", Workspace? workspace = null)
        {
            // Starts an unsaved file from ScriptFile.CreateNew. Because it is new, its first Save
            // goes through Save As.
            _workspace = workspace;
            _scriptFile = ScriptFile.CreateNew(suggestedName);
            Editor.Text = _scriptFile.Content;
            FileNameText.Text = suggestedName;

            // Set language based on extension
            var ext = Path.GetExtension(suggestedName).ToLower();
            // The lower-cased extension picks the language, so "test.LUA" selects Lua. Any other
            // extension, or none, falls back to JavaScript.
            Editor.Language = ext switch
            {
                ".lua" => ScriptLanguage.Lua,
                ".janet" => ScriptLanguage.Janet,
                _ => ScriptLanguage.JavaScript
            };

            UpdateDirtyState();
        }

        /// <summary>
        /// Shows the dirty marker when the file reports itself dirty or when its stored content
        /// differs from the editor text.
        /// </summary>
        private void UpdateDirtyState()
        {
            var isDirty = IsDirty;
            DirtyIndicator.Visibility = isDirty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Modifiers are compared for equality, so a shortcut fires only with exactly those keys
        /// held. Ctrl+Shift+S does not save, F5 runs and Shift+F5 stops. Marking the event handled
        /// keeps the key from reaching the editor.
        /// </summary>
        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+S - Save
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Goes through the toolbar handler so the shortcut and the button share one save
                // path, including the Save As fallback for new files.
                Save_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // F5 - Run
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Run_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // F6 - Debug
            if (e.Key == Key.F6 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Debug_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // Shift+F5 - Stop
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                Stop_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // Ctrl+R - Reload
            if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Reload_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // Ctrl+G - Go to Line
            if (e.Key == Key.G && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ShowGoToLineDialog();
                e.Handled = true;
                return;
            }

            // Ctrl+0 - Reset Zoom
            if (e.Key == Key.D0 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ResetZoom();
                e.Handled = true;
                return;
            }

            // Ctrl+Shift+A - Toggle API panel
            if (e.Key == Key.A && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ToggleApiPanel();
                e.Handled = true;
            }
        }

        private void ShowGoToLineDialog()
        {
            // The dialog receives the current line count. The editor scrolls and takes focus back
            // only when the dialog is confirmed.
            var dialog = new GoToLineDialog(Editor.LineCount) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                Editor.ScrollToLine(dialog.SelectedLine);
                Editor.Focus();
            }
        }

        /// <summary>
        /// Reads stored preferences, defaulting to 12 points and no wrap. A stored size of 0 or
        /// less is ignored, and the zoom label is then taken from the editor's actual size rather
        /// than from the stored value.
        /// </summary>
        private void LoadEditorPreferences()
        {
            var settings = _appSettings!;
            
            var fontSize = settings.Get("EditorFontSize", 12.0);
            if (fontSize > 0)
                Editor.EditorFontSize = fontSize;
            UpdateZoomDisplay(Editor.EditorFontSize);

            // The toggle is synced as well, so its checked state matches the editor after a
            // restore.
            var wordWrap = settings.Get("EditorWordWrap", false);
            Editor.WordWrap = wordWrap;
            WordWrapToggle.IsChecked = wordWrap;
        }

        private void UpdateZoomDisplay(double fontSize)
        {
            // 12 points counts as 100%, so 15 points shows 125% and 10 points shows 83%, after
            // rounding 83.33.
            int percent = (int)Math.Round(fontSize / 12.0 * 100);
            ZoomText.Text = $"{percent}%";
        }

        /// <summary>
        /// Returns to the 12-point baseline, which shows as 100%, and stores it so the next load
        /// starts there too.
        /// </summary>
        private void ResetZoom()
        {
            Editor.EditorFontSize = 12;
            UpdateZoomDisplay(12);
            _appSettings!.Set("EditorFontSize", "12");
        }

        private void ZoomText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ResetZoom();
        }

        private void WordWrap_Click(object sender, RoutedEventArgs e)
        {
            // Reads the toggle's new state, applies it to the editor and stores it as the text
            // "True" or "False".
            var on = WordWrapToggle.IsChecked == true;
            Editor.WordWrap = on;
            _appSettings!.Set("EditorWordWrap", on.ToString());
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            // Reload needs a file with a path on disk. New or pathless scripts are ignored.
            if (_scriptFile == null || _scriptFile.IsNew || string.IsNullOrEmpty(_scriptFile.FilePath))
                return;

            // Unsaved edits would be lost, so the user must confirm. Any answer other than Yes
            // leaves the editor as it is.
            if (IsDirty)
            {
                var r = MessageBox.Show(
                    "Discard unsaved changes and reload from disk?",
                    "Reload",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }

            try
            {
                var content = File.ReadAllText(_scriptFile.FilePath);
                // The disk text goes into both the file object and the editor, so the content
                // comparison in IsDirty sees them as equal.
                _scriptFile.Content = content;
                Editor.Text = content;
                UpdateDirtyState();
                StatusText.Text = $"Reloaded at {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                // Read failures are reported through the notification service when one is set.
                // They leave the editor unchanged, because the read happens before anything is
                // assigned.
                NotificationService?.Add(
                    Models.NotificationType.Error,
                    "Error",
                    $"Failed to reload: {ex.Message}",
                    Models.NotificationSeverity.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_scriptFile == null) return;

            // A new file has no path yet, so saving goes through Save As to choose one.
            if (_scriptFile.IsNew)
            {
                SaveAs_Click(sender, e);
                return;
            }

            try
            {
                // Editor text is copied into the file object before writing, so what is written is
                // what is on screen.
                _scriptFile.Content = Editor.Text;
                _scriptFile.Save();
                UpdateDirtyState();
                StatusText.Text = $"Saved at {DateTime.Now:HH:mm:ss}";
                // FileSaved is raised only after the write has succeeded.
                FileSaved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NotificationService?.Add(
                    Models.NotificationType.Error,
                    "Error",
                    $"Failed to save: {ex.Message}",
                    Models.NotificationSeverity.Error);
            }
        }

        /// <summary>
        /// Offers JavaScript, Lua, Janet or any file, starting from the current name or script.js,
        /// and starts in the workspace's scripts folder when a workspace is bound.
        /// </summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "JavaScript files (*.js)|*.js|Lua files (*.lua)|*.lua|Janet files (*.janet)|*.janet|All files (*.*)|*.*",
                DefaultExt = ".js",
                FileName = _scriptFile?.Name ?? "script.js"
            };

            if (_workspace != null)
            {
                dialog.InitialDirectory = _workspace.ScriptsPath;
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // A new ScriptFile is created at the chosen path and written first.
                    // _scriptFile is replaced only after that write succeeds, so a failed save
                    // keeps the previous binding.
                    var newScript = new ScriptFile(dialog.FileName)
                    {
                        Content = Editor.Text
                    };
                    newScript.Save();

                    _scriptFile = newScript;
                    FileNameText.Text = newScript.Name;
                    UpdateDirtyState();
                    StatusText.Text = $"Saved as {newScript.Name}";
                    FileSaved?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    NotificationService?.Add(
                        Models.NotificationType.Error,
                        "Error",
                        $"Failed to save: {ex.Message}",
                        Models.NotificationSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Runs without the debugger. ExecuteScript ignores the call when a run is already in
        /// progress.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteScript(debugging: false);
        }

        /// <summary>
        /// Same path with debugging on. The debug panel is shown and, for JavaScript, DevTools is
        /// launched.
        /// </summary>
        private async void Debug_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteScript(debugging: true);
        }

        /// <summary>Stops the currently running script without closing the editor.</summary>
        public void StopExecution()
        {
            // Stop via task manager if running as background task
            if (_activeTaskId != null && TaskManager != null)
            {
                // A background run is stopped through the task manager, and its id is dropped
                // because it belongs only to that run.
                TaskManager.Stop(_activeTaskId);
                _activeTaskId = null;
            }

            // Cancelling the token covers direct runs and timeouts, and stopping the debugger
            // covers a paused script. The status reads "Stopping..." until ExecuteScript sets its
            // final text.
            _executionCts?.Cancel();
            _engine?.Debugger?.Stop();
            StatusText.Text = "Stopping...";
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            StopExecution();
        }

        /// <summary>
        /// The timeout combo stores its value as a string Tag. No selection, a non-string Tag or an
        /// unparsable one gives 0, which callers treat as no timeout.
        /// </summary>
        private int GetToolbarTimeout()
        {
            if (TimeoutCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag &&
                int.TryParse(tag, out var timeout))
                return timeout;
            return 0;
        }

        private async Task ExecuteScript(bool debugging)
        {
            // Only one run at a time. The flag is reset in the finally block below.
            if (_isExecuting) return;

            // Get script context
            var context = GetScriptContext?.Invoke();
            // Without a context there is no API to run against, so the run is refused with a
            // warning before any state changes.
            if (context == null)
            {
                NotificationService?.Add(
                    Models.NotificationType.Error,
                    "Error",
                    "Script execution API not available. Make sure the browser is loaded.",
                    Models.NotificationSeverity.Warning);
                return;
            }

            // Per-run state: a new cancellation source whose token is attached to the context, so
            // anything holding the context can observe Stop and timeouts.
            _isExecuting = true;
            _isDebugging = debugging;
            _executionCts = new CancellationTokenSource();
            context.CancellationToken = _executionCts.Token;

            // Update UI state
            RunButton.IsEnabled = false;
            // Run, Debug and Save stay disabled and Stop stays enabled until the finally block
            // restores them.
            DebugButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            SaveButton.IsEnabled = false;

            if (debugging)
            {
                // A debug run clears the previous debug output before starting.
                ShowDebugPanel();
                DebugStatusText.Text = "Starting...";
                DebugOutputText.Text = "";
            }

            StatusText.Text = debugging ? "Debugging..." : "Running...";
            // Listeners receive the file path, or scratchpad.js when no file is bound.
            ExecutionStarted?.Invoke(this, _scriptFile?.FilePath ?? "scratchpad.js");

            try
            {
                // Preprocess script if it's a file
                PreprocessedScript preprocessed;
                // With both a file and a workspace, the editor text is stored into the file and
                // processed against the workspace. Otherwise the text alone is processed under the
                // name scratchpad.js. The result supplies the combined source, any timeout
                // directive and the line mapping used by TranslateErrorMessage.
                if (_scriptFile != null && _workspace != null)
                {
                    _scriptFile.Content = Editor.Text;
                    preprocessed = _preprocessor.Process(_scriptFile, _workspace);
                }
                else
                {
                    preprocessed = _preprocessor.ProcessContent(Editor.Text, "scratchpad.js");
                }

                // Get timeout - prefer script directive, then toolbar ComboBox
                var timeoutMs = preprocessed.TimeoutMs ?? GetToolbarTimeout();

                // Promise timeout from settings
                var promiseTimeout = PromiseTimeoutMinutes > 0
                    ? TimeSpan.FromMinutes(PromiseTimeoutMinutes)
                    : TimeSpan.FromDays(365);

                // Create the script engine for the detected language
                var registry = EngineRegistry ?? ScriptLanguageEngineRegistry.CreateDefault();
                // The language comes from the file name, with scratchpad.js used when no file is
                // bound. When no registry is set, a default one is built for this run only.
                var scriptLanguage = registry.DetectLanguage(_scriptFile?.Name ?? "scratchpad.js");

                // For debugging with JavaScript, launch the internal Chrome DevTools and use ClearScript.
                if (debugging && scriptLanguage == ScriptLanguage.JavaScript)
                {
                    // JavaScript debugging bypasses the registry and builds a ClearScript engine
                    // on a free port. The engine gets the workspace root and, when a file is
                    // bound, that file's path.
                    var debugPort = ChromeDevToolsLauncher.FindFreePort();
                    var workspacePath = context.WorkspaceManager?.CurrentWorkspace?.RootPath;
                    // promiseTimeout is PromiseTimeoutMinutes as a TimeSpan, with 0 or less mapped
                    // to 365 days. The default of 1440 gives one day.
                    _engine = new ClearScriptEngine(context, promiseTimeout,
                        workspacePath, debugPort, _executionCts.Token);
                    if (_scriptFile != null)
                        ((ClearScriptEngine)_engine).SetScriptPath(_scriptFile.FilePath);

                    StatusText.Text = $"Launching DevTools (port {debugPort})...";
                    // DevTools is launched on a thread-pool task that is not awaited, so the
                    // script starts without waiting for the launch. Its progress messages are
                    // marshalled to the UI thread with Dispatcher.Invoke.
                    _ = Task.Run(async () =>
                    {
                        await ChromeDevToolsLauncher.LaunchAsync(debugPort,
                            msg => Dispatcher.Invoke(() => StatusText.Text = msg));
                    });
                }
                else
                {
                    // Every other case gets an engine from the registry, bound to this run's
                    // context, promise timeout and token.
                    _engine = registry.Create(
                        scriptLanguage,
                        context,
                        promiseTimeout,
                        _executionCts.Token);
                }

                // The debugger is enabled only when debugging was requested and the engine reports
                // support. For a language without support, the script runs normally while the
                // debug panel is shown.
                if (debugging && _engine.SupportsDebugging && _engine.Debugger != null)
                {
                    _engine.Debugger.IsEnabled = true;
                    _engine.Debugger.Paused += Debugger_Paused;
                }

                // Execute using task manager if available
                if (TaskManager != null && !debugging)
                {
                    // Non-debug runs go through the task manager when one is set, which receives
                    // the combined source and the context. A timeout of 0 is passed as null.
                    var scriptName = _scriptFile?.Name ?? "scratchpad.js";
                    _activeTaskId = TaskManager.StartAsync(
                        scriptName,
                        preprocessed.CombinedSource,
                        context,
                        timeoutMs > 0 ? timeoutMs : null,
                        requiresContext: preprocessed.RequiresContext,
                        language: scriptLanguage);

                    // Wait for task to complete while showing UI
                    var task = TaskManager.GetTask(_activeTaskId);
                    if (task != null)
                    {
                        // The task's end is awaited through a TaskCompletionSource fed by the
                        // manager's status event, so the UI stays responsive while the background
                        // task runs.
                        var tcs = new TaskCompletionSource<ScriptTask>();

                        // Status events for other tasks are ignored. TrySetResult means repeated
                        // events for this task complete the source only once.
                        void OnTaskEnd(object? s, ScriptTask t)
                        {
                            if (t.Id == task.Id)
                                tcs.TrySetResult(t);
                        }

                        // Subscribing before checking the status matters. A task that finished
                        // before the subscription would raise no further event, so a status other
                        // than Running completes the source directly.
                        TaskManager.TaskStatusChanged += OnTaskEnd;
                        if (task.Status != ScriptTaskStatus.Running)
                            tcs.TrySetResult(task);

                        var finalTask = await tcs.Task;
                        // The handler is removed once the result arrives, so it does not outlive
                        // this run.
                        TaskManager.TaskStatusChanged -= OnTaskEnd;

                        var success = finalTask.Status == ScriptTaskStatus.Completed;
                        // A stopped task reports a fixed message, and any other outcome uses the
                        // task's own error. On failure, "Line N" references are mapped back to
                        // source files.
                        var error = finalTask.Status == ScriptTaskStatus.Stopped ? "Script execution stopped" : finalTask.Error;
                        // Translate error line numbers back to original sources
                        var result = new ScriptExecutionResult
                        {
                            Success = success,
                            Error = !success && error != null ? TranslateErrorMessage(error, preprocessed) : error
                        };

                        // A stopped task shows "Stopped" rather than the error text.
                        if (result.Success)
                            StatusText.Text = "Completed successfully";
                        else if (finalTask.Status == ScriptTaskStatus.Stopped)
                            StatusText.Text = "Stopped";
                        else
                            StatusText.Text = $"Error: {result.Error}";

                        ExecutionCompleted?.Invoke(this, result);
                    }
                }
                else
                {
                    // Direct execution for debugging or when no task manager
                    if (timeoutMs > 0)
                    {
                        // Direct runs apply the timeout by cancelling the token after timeoutMs
                        // milliseconds. For example, with no directive and a toolbar Tag of
                        // "5000", the run is cancelled after five seconds. A value of 0 sets no
                        // timer.
                        _executionCts!.CancelAfter(timeoutMs);
                    }

                    var activeEngine = _engine ?? throw new InvalidOperationException("Script engine was not created.");
                    var ct = _executionCts?.Token ?? CancellationToken.None;
                    // The engine runs on the thread pool, so the UI can still handle Stop and the
                    // step buttons. The token given to Task.Run only prevents a start that is
                    // already cancelled; stopping a running script depends on the engine observing
                    // the same token.
                    var execResult = await Task.Run(
                        () => activeEngine.ExecuteAsync(preprocessed.CombinedSource),
                        ct);

                    // A failed result is rebuilt with the translated error, keeping its return
                    // values and duration.
                    if (!execResult.Success && execResult.Error != null)
                        execResult = new ScriptExecutionResult { Success = false, Error = TranslateErrorMessage(execResult.Error, preprocessed), ReturnValues = execResult.ReturnValues, Duration = execResult.Duration };

                    if (execResult.Success)
                    {
                        StatusText.Text = "Completed successfully";
                        if (debugging)
                        {
                            DebugStatusText.Text = "Completed";
                            DebugOutputText.Text = "Script executed successfully.";
                        }
                    }
                    else
                    {
                        StatusText.Text = $"Error: {execResult.Error}";
                        if (debugging)
                        {
                            DebugStatusText.Text = "Error";
                            DebugOutputText.Text = execResult.Error ?? "Unknown error";
                        }
                    }

                    ExecutionCompleted?.Invoke(this, execResult);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop or a timeout ends here as "Stopped" rather than as an
                // error.
                StatusText.Text = "Stopped";
                if (debugging)
                {
                    DebugStatusText.Text = "Stopped";
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one in preprocessing or engine creation, is shown
                // in the status bar and, for debug runs, in the debug panel.
                StatusText.Text = $"Error: {ex.Message}";
                if (debugging)
                {
                    DebugStatusText.Text = "Error";
                    DebugOutputText.Text = ex.Message;
                }
            }
            finally
            {
                // Cleanup runs for every outcome. Flags and the task id are cleared, the engine is
                // disposed, and the buttons return to the idle state.
                _isExecuting = false;
                _isDebugging = false;
                _activeTaskId = null;
                _engine?.Dispose();
                _engine = null;

                RunButton.IsEnabled = true;
                DebugButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                SaveButton.IsEnabled = true;

                // Keep debug panel visible after a debug session
                if (!debugging)
                {
                    // Debug sessions leave the panel open, so the last status and output stay
                    // visible.
                    HideDebugPanel();
                }
            }
        }

        /// <summary>
        /// The pause event can arrive while the script runs off the UI thread. The updates are
        /// therefore marshalled with Dispatcher.Invoke, which blocks the calling thread until they
        /// finish.
        /// </summary>
        private void Debugger_Paused(ScriptPauseInfo info)
        {
            Dispatcher.Invoke(() =>
            {
                DebugStatusText.Text = "Paused";
                var line = info.Location?.Line ?? 0;
                DebugLocationText.Text = $"Line {line}";

                // Highlight current line in editor
                if (line > 0)
                {
                    Editor.SetCurrentLine(line);
                }
            });
        }

        private void StepInto_Click(object sender, RoutedEventArgs e)
        {
            // Step commands do nothing when no run is active, because _engine is null outside
            // ExecuteScript.
            _engine?.Debugger?.StepInto();
        }

        private void StepOver_Click(object sender, RoutedEventArgs e)
        {
            _engine?.Debugger?.StepOver();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            _engine?.Debugger?.Continue();
        }

        private void ShowDebugPanel()
        {
            // Showing the panel gives its column 280 units. Hiding it sets the column back to 0,
            // so the editor takes back the space.
            DebugPanelColumn.Width = new GridLength(280);
            DebugPanel.Visibility = Visibility.Visible;
            DebugSplitter.Visibility = Visibility.Visible;
        }

        private void HideDebugPanel()
        {
            DebugPanelColumn.Width = new GridLength(0);
            DebugPanel.Visibility = Visibility.Collapsed;
            DebugSplitter.Visibility = Visibility.Collapsed;
        }

        private string TranslateErrorMessage(string error, PreprocessedScript preprocessed)
        {
            var match = System.Text.RegularExpressions.Regex.Match(error, @"Line (\d+)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var line))
            {
                var (path, origLine) = preprocessed.TranslateLine(line);
                var fileName = Path.GetFileName(path);
                return error.Replace($"Line {line}", $"{fileName}:{origLine}");
            }
            return error;
        }

        /// <summary>
        /// Checks for unsaved changes and prompts to save.
        /// </summary>
        /// <returns>True if editor can close, false if user cancelled.</returns>
        public bool PromptSaveIfDirty()
        {
            // There is nothing to lose, so closing may go ahead without asking.
            if (!IsDirty)
                return true;

            var result = MessageBox.Show(
                $"Do you want to save changes to '{_scriptFile?.Name ?? "script"}'?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            switch (result)
            {
                case MessageBoxResult.Yes:
                    // Saving can leave the editor dirty, for example when Save As is cancelled for
                    // a new file. The result therefore checks IsDirty again instead of assuming
                    // success.
                    Save_Click(this, new RoutedEventArgs());
                    return !IsDirty;

                case MessageBoxResult.No:
                    return true;

                // Cancel, or closing the message box, keeps the editor open.
                default:
                    return false;
            }
        }

        private void ApiRef_Click(object sender, RoutedEventArgs e)
        {
            ToggleApiPanel();
        }

        private void ToggleApiPanel()
        {
            // Hides the panel only when the toggle is checked and the panel is visible. Any other
            // combination shows the panel, which also sets the toggle to checked.
            if (ApiRefToggle.IsChecked == true && ApiPanel.Visibility == Visibility.Visible)
                HideApiPanel();
            else
                ShowApiPanel();
        }

        private void ShowApiPanel()
        {
            // The tree is built the first time the panel is shown and then reused.
            if (!_apiPanelPopulated)
            {
                PopulateApiTree();
                _apiPanelPopulated = true;
            }

            // The panel column is given 260 units. HideApiPanel sets it back to 0.
            ApiPanelColumn.Width = new GridLength(260);
            ApiPanel.Visibility = Visibility.Visible;
            ApiSplitter.Visibility = Visibility.Visible;
            ApiRefToggle.IsChecked = true;
        }

        private void HideApiPanel()
        {
            ApiPanelColumn.Width = new GridLength(0);
            ApiPanel.Visibility = Visibility.Collapsed;
            ApiSplitter.Visibility = Visibility.Collapsed;
            ApiRefToggle.IsChecked = false;
        }

        /// <summary>
        /// Builds three kinds of top-level node: one per API namespace, sorted by property name;
        /// one for core methods; and a fixed Standard Library node. Each node's tag records what it
        /// describes (a TsMethod, a TsNamespace, or a string starting with "stdlib"), and the tag
        /// drives both the detail view and the search.
        /// </summary>
        private void PopulateApiTree()
        {
            ApiTree.Items.Clear();
            // Brushes come from the theme resources. FindResource throws when a key cannot be
            // found.
            var brushPrimary = (Brush)FindResource("TextPrimary");
            var brushSecondary = (Brush)FindResource("TextSecondary");

            // Namespaces appear with a "g." prefix, and their methods appear with trailing
            // parentheses in registry order.
            foreach (var ns in ApiRegistry.Namespaces.OrderBy(n => n.PropertyName))
            {
                var nsItem = new TreeViewItem
                {
                    Header = "g." + ns.PropertyName,
                    Tag = ns,
                    Foreground = brushPrimary,
                    FontWeight = FontWeights.SemiBold
                };

                foreach (var method in ns.Methods)
                {
                    var methodItem = new TreeViewItem
                    {
                        Header = method.Name + "()",
                        Tag = method,
                        Foreground = brushSecondary,
                        FontWeight = FontWeights.Normal
                    };
                    nsItem.Items.Add(methodItem);
                }

                ApiTree.Items.Add(nsItem);
            }

            // Core helpers
            var coreItem = new TreeViewItem
            {
                Header = "g (core)",
                Tag = "core",
                Foreground = brushPrimary,
                FontWeight = FontWeights.SemiBold
            };
            // Top-level API methods are grouped under a "g (core)" node. Its tag is the string
            // "core", which the selection handler does not act on.
            foreach (var method in ApiRegistry.Methods)
            {
                var methodItem = new TreeViewItem
                {
                    Header = method.Name + "()",
                    Tag = method,
                    Foreground = brushSecondary,
                    FontWeight = FontWeights.Normal
                };
                coreItem.Items.Add(methodItem);
            }
            ApiTree.Items.Add(coreItem);

            // Standard library (not namespaced under g.*)
            var stdLibItem = new TreeViewItem
            {
                Header = "Standard Library",
                Tag = "stdlib",
                Foreground = brushPrimary,
                FontWeight = FontWeights.SemiBold
            };
            var urlItem = new TreeViewItem
            {
                Header = "URL(url, base?)",
                Tag = "stdlib-url",
                Foreground = brushSecondary
            };
            // These child entries carry no tag, so selecting one leaves the detail panel as it
            // was.
            foreach (var prop in new[] { "href", "origin", "protocol", "hostname", "host", "port", "pathname", "search", "hash", "searchParams" })
            {
                urlItem.Items.Add(new TreeViewItem
                {
                    Header = prop,
                    Foreground = brushSecondary,
                    FontSize = 11
                });
            }
            stdLibItem.Items.Add(urlItem);

            var uspItem = new TreeViewItem
            {
                Header = "URLSearchParams(query?)",
                Tag = "stdlib-usp",
                Foreground = brushSecondary
            };
            foreach (var method in new[] { "get(name)", "has(name)", "set(name, value)", "append(name, value)", "remove(name)", "toString()" })
            {
                uspItem.Items.Add(new TreeViewItem
                {
                    Header = method,
                    Foreground = brushSecondary,
                    FontSize = 11
                });
            }
            stdLibItem.Items.Add(uspItem);

            stdLibItem.Items.Add(new TreeViewItem
            {
                Header = "btoa(data)",
                Tag = "stdlib-btoa",
                Foreground = brushSecondary
            });
            stdLibItem.Items.Add(new TreeViewItem
            {
                Header = "atob(data)",
                Tag = "stdlib-atob",
                Foreground = brushSecondary
            });

            var cryptoItem = new TreeViewItem
            {
                Header = "crypto",
                Tag = "stdlib-crypto",
                Foreground = brushSecondary
            };
            cryptoItem.Items.Add(new TreeViewItem
            {
                Header = "randomUUID()",
                Foreground = brushSecondary,
                FontSize = 11
            });
            stdLibItem.Items.Add(cryptoItem);

            ApiTree.Items.Add(stdLibItem);
        }

        /// <summary>
        /// Chooses a detail view from the selected node's tag. The core node and untagged leaves
        /// match no case, so the previous detail stays on screen.
        /// </summary>
        private void ApiTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TreeViewItem item)
            {
                if (item.Tag is TsMethod method)
                {
                    ShowMethodDetail(method);
                }
                else if (item.Tag is TsNamespace ns)
                {
                    ShowNamespaceDetail(ns);
                }
                else if (item.Tag is string tag && tag.StartsWith("stdlib"))
                {
                    ShowStdLibDetail(tag);
                }
            }
        }

        /// <summary>
        /// Renders a method's signature, return type, description and parameters. Optional
        /// parameters get a trailing "?", so parameters a and optional b show as "(a, b?)", with
        /// "async " in front for async methods.
        /// </summary>
        private void ShowMethodDetail(TsMethod method)
        {
            ApiDetailPanel.Children.Clear();
            var primary = (Brush)FindResource("TextPrimary");
            var secondary = (Brush)FindResource("TextSecondary");
            var tertiary = (Brush)FindResource("TextTertiary");

            var paramStr = string.Join(", ", method.Parameters.Select(p =>
                p.Optional ? $"{p.Name}?" : p.Name));
            var signature = $"{(method.IsAsync ? "async " : "")}{method.FullName}({paramStr})";

            ApiDetailPanel.Children.Add(new TextBlock
            {
                Text = signature,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = primary,
                Margin = new Thickness(0, 0, 0, 4)
            });

            ApiDetailPanel.Children.Add(new TextBlock
            {
                Text = $"→ {method.ReturnType}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = secondary,
                Margin = new Thickness(0, 0, 0, 8)
            });

            if (!string.IsNullOrEmpty(method.Description))
            {
                ApiDetailPanel.Children.Add(new TextBlock
                {
                    Text = method.Description,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = secondary,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            if (method.Parameters.Count > 0)
            {
                ApiDetailPanel.Children.Add(new TextBlock
                {
                    Text = "Parameters:",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primary,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                foreach (var param in method.Parameters)
                {
                    var paramPanel = new StackPanel { Margin = new Thickness(8, 0, 0, 4) };
                    var nameBlock = new TextBlock
                    {
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    };
                    nameBlock.Inlines.Add(new Run(param.Name)
                    {
                        FontWeight = FontWeights.SemiBold,
                        Foreground = primary
                    });
                    if (param.Optional)
                    {
                        nameBlock.Inlines.Add(new Run("?")
                        {
                            Foreground = tertiary
                        });
                    }
                    nameBlock.Inlines.Add(new Run($": {param.Type}")
                    {
                        Foreground = secondary
                    });
                    paramPanel.Children.Add(nameBlock);

                    if (!string.IsNullOrEmpty(param.Description))
                    {
                        paramPanel.Children.Add(new TextBlock
                        {
                            Text = param.Description,
                            FontSize = 11,
                            Foreground = tertiary,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 1, 0, 0)
                        });
                    }

                    // Show interface properties if the type is an interface
                    var typeName = param.Type.Name;
                    // When a parameter's type name matches a registered interface, that
                    // interface's properties are listed under it. Each shows "?" when optional and
                    // its description after a dash.
                    var iface = ApiRegistry.Interfaces.FirstOrDefault(i => i.Name == typeName);
                    if (iface != null && iface.Properties.Count > 0)
                    {
                        foreach (var prop in iface.Properties)
                        {
                            var propOptional = prop.Optional ? "?" : "";
                            var propText = $"  .{prop.Name}{propOptional}: {prop.Type}";
                            if (!string.IsNullOrEmpty(prop.Description))
                                propText += $" — {prop.Description}";
                            paramPanel.Children.Add(new TextBlock
                            {
                                Text = propText,
                                FontFamily = new FontFamily("Consolas"),
                                FontSize = 10,
                                Foreground = tertiary,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(8, 1, 0, 0)
                            });
                        }
                    }

                    ApiDetailPanel.Children.Add(paramPanel);
                }
            }
        }

        /// <summary>
        /// Shows the namespace's name, its description when present, and a count of its methods.
        /// </summary>
        private void ShowNamespaceDetail(TsNamespace ns)
        {
            ApiDetailPanel.Children.Clear();

            ApiDetailPanel.Children.Add(new TextBlock
            {
                Text = "g." + ns.PropertyName,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            if (!string.IsNullOrEmpty(ns.Description))
            {
                ApiDetailPanel.Children.Add(new TextBlock
                {
                    Text = ns.Description,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextSecondary"),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            ApiDetailPanel.Children.Add(new TextBlock
            {
                Text = $"{ns.Methods.Count} methods",
                Foreground = (Brush)FindResource("TextTertiary"),
                FontStyle = FontStyles.Italic
            });
        }

        private void ShowStdLibDetail(string tag)
        {
            ApiDetailPanel.Children.Clear();
            var primary = (Brush)FindResource("TextPrimary");
            var secondary = (Brush)FindResource("TextSecondary");

            // Maps each stdlib tag to a fixed title and text. An unknown tag becomes the title,
            // with no description.
            var (title, description) = tag switch
            {
                "stdlib" => ("Standard Library", "Browser-standard globals available in both JS and Lua. These are not under g.* — use them directly."),
                "stdlib-url" => ("new URL(url, base?)", "WHATWG URL API backed by System.Uri.\n\nProperties: href, origin, protocol, hostname, host, port, pathname, search, hash, username, password, searchParams"),
                "stdlib-usp" => ("new URLSearchParams(query?)", "URL query parameter API.\n\nMethods: get(name), has(name), set(name, value), append(name, value), remove(name), toString()"),
                "stdlib-btoa" => ("btoa(data)", "Encode a UTF-8 string to Base64.\n\nExample: btoa(\"hello\") → \"aGVsbG8=\""),
                "stdlib-atob" => ("atob(data)", "Decode a Base64 string to UTF-8.\n\nExample: atob(\"aGVsbG8=\") → \"hello\""),
                "stdlib-crypto" => ("crypto", "Cryptographic utilities.\n\nMethods: randomUUID() — returns a new UUID v4 string"),
                _ => (tag, "")
            };

            ApiDetailPanel.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary,
                Margin = new Thickness(0, 0, 0, 8)
            });

            if (!string.IsNullOrEmpty(description))
            {
                ApiDetailPanel.Children.Add(new TextBlock
                {
                    Text = description,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = secondary
                });
            }
        }

        private void ApiSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is shown only while the box is empty before trimming, whereas
            // filtering uses the trimmed text.
            ApiSearchPlaceholder.Visibility = string.IsNullOrEmpty(ApiSearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

            var query = ApiSearchBox.Text.Trim();

            // Filtering covers the top-level nodes and their direct children only, so deeper
            // entries such as those under URL are not filtered. An empty query makes everything
            // visible again and collapses each node.
            foreach (TreeViewItem nsItem in ApiTree.Items)
            {
                if (string.IsNullOrEmpty(query))
                {
                    nsItem.Visibility = Visibility.Visible;
                    foreach (TreeViewItem methodItem in nsItem.Items)
                        methodItem.Visibility = Visibility.Visible;
                    nsItem.IsExpanded = false;
                    continue;
                }

                // A match on a node's header keeps all of its children visible. A method child
                // also matches on its description or full name, so a word found only in a
                // description still finds the method. Nodes with a matching child are expanded.
                var nsMatches = nsItem.Header?.ToString()?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
                var anyMethodMatch = false;

                foreach (TreeViewItem methodItem in nsItem.Items)
                {
                    var methodMatches = methodItem.Header?.ToString()?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
                    if (!methodMatches && methodItem.Tag is TsMethod m)
                    {
                        methodMatches = m.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
                                        || m.FullName.Contains(query, StringComparison.OrdinalIgnoreCase);
                    }
                    methodItem.Visibility = (methodMatches || nsMatches) ? Visibility.Visible : Visibility.Collapsed;
                    if (methodMatches) anyMethodMatch = true;
                }

                nsItem.Visibility = (nsMatches || anyMethodMatch) ? Visibility.Visible : Visibility.Collapsed;
                if (anyMethodMatch) nsItem.IsExpanded = true;
            }
        }

        private void ApiTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Inserts the method's full name followed by "()" at the caret. When the method takes
            // parameters, the caret moves back one character so it sits between the parentheses,
            // ready for arguments.
            if (ApiTree.SelectedItem is TreeViewItem item && item.Tag is TsMethod method)
            {
                var insert = $"{method.FullName}()";
                Editor.InsertAtCaret(insert);
                if (method.Parameters.Count > 0)
                {
                    Editor.MoveCaretRelative(-1);
                }
                Editor.Focus();
                e.Handled = true;
            }
        }
    }
}
