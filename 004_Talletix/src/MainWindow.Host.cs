using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Panels;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix;

/// <summary>
/// The window's console feed, settings, LLM and voice wiring, keyboard bindings and layout and
/// theme menus.
/// </summary>
public partial class MainWindow
{
    /// <summary>Raised by a pane's help button with the pane's content id as parameter.</summary>
    public static readonly RoutedCommand PaneHelpCommand = new(nameof(PaneHelpCommand), typeof(MainWindow));

    /// <summary>Checklist flags that earn a one-time achievement notification: title and text.</summary>
    private readonly Dictionary<string, (string, string)> _achievementMap = new()
    {
        ["Checklist_ScriptRan"] = ("First script run", "Your first script finished successfully."),
        ["Checklist_WorkflowCreated"] = ("First workflow", "You created your first workflow."),
        ["Checklist_EventTriggerCreated"] = ("Event triggers", "Scripts can now start on browser and tab events."),
        ["Checklist_MultiTabUsed"] = ("Multi-tab automation", "A script opened a browser tab of its own."),
        ["Checklist_WorkersStarted"] = ("Queue workers", "Workers are processing queue items in the background."),
    };

    // ---- Console ----------------------------------------------------------------------------

    /// <summary>Writes a line through the console logger, which feeds the console pane.</summary>
    private void AppendToConsole(string level, string message) => _consoleLogger.Log(level, message);

    /// <summary>
    /// Logger entries may come from any thread and in bursts: they are buffered (oldest dropped past
    /// the limit) and handed to the console pane in batches on the UI thread.
    /// </summary>
    private void OnConsoleLoggerEntryLogged(LogEntry entry)
    {
        var message = entry.Message.Length > MaxConsoleLogEntryCharacters
            ? entry.Message[..MaxConsoleLogEntryCharacters] + " …"
            : entry.Message;
        _pendingConsoleLogs.Enqueue($"[{entry.Timestamp.ToLocalTime():HH:mm:ss}] [{entry.Level.ToUpperInvariant()}] {message}");
        ScheduleConsoleLogFlush();
    }

    private void ScheduleConsoleLogFlush()
    {
        if (Interlocked.Exchange(ref _consoleLogFlushScheduled, 1) == 0)
            Dispatcher.BeginInvoke(FlushConsoleLogs, DispatcherPriority.Background);
    }

    private void FlushConsoleLogs()
    {
        Volatile.Write(ref _consoleLogFlushScheduled, 0);
        var batch = _pendingConsoleLogs.Drain(MaxConsoleLogBatchSize);
        var lines = batch.Lines.ToList();
        if (batch.DroppedCount > 0)
            lines.Insert(0, $"[WARN] {batch.DroppedCount} console line(s) dropped while the console was busy");
        _consolePane?.AppendLines(lines);
        if (batch.HasMore)
            ScheduleConsoleLogFlush();
    }

    // ---- Settings -----------------------------------------------------------------------------

    private void ApplyTtsSettings()
    {
        _ttsService.DefaultVoice = _appSettings.Get("TtsVoice");
        _ttsService.DefaultRate = _appSettings.Get<int>("TtsRate", 0);
    }

    /// <summary>Rebuilds the LLM provider from the saved AI settings.</summary>
    private void ApplyLlmSettings()
    {
        _llmHolder.Reload();
        InitializeLlmProvider(_aiSettingsRepo.Load());
    }

    /// <summary>The provider is null while AI features are off; playback and open tabs get it.</summary>
    private void InitializeLlmProvider(AiSettings aiSettings)
    {
        _llmProvider = aiSettings.Enabled ? _llmHolder.Current : null;
        _playbackManager.Llm = _llmProvider;
        foreach (var tab in _browserTabManager.GetAllTabs())
        {
            if (_browserTabManager.GetSurfaceForTab(tab.Id) is { } surface)
                surface.Llm = _llmProvider;
        }
    }

    /// <summary>Starts or stops the hosted API (MCP / Remote Ops) to match the saved settings.</summary>
    private void ApplyMcpSettings()
    {
        var shouldRun = HostedApiServerService.ShouldRunHostedApiServer(_launchOptions, _appSettings);
        if (shouldRun && !_hostedApiServer.IsRunning)
        {
            _ = Task.Run(async () =>
            {
                try { await _hostedApiServer.StartAsync(); }
                catch (Exception ex) { AppendToConsole("ERROR", "[MCP] Server failed to start: " + ex.Message); }
                await Dispatcher.InvokeAsync(UpdateMcpBadge);
            });
        }
        else if (!shouldRun && _hostedApiServer.IsRunning)
        {
            _hostedApiServer.Stop();
        }
        UpdateMcpBadge();
    }

    private void UpdateMcpBadge()
    {
        McpStatusBadge.Visibility = _hostedApiServer.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        if (_hostedApiServer.IsRunning)
            UpdateMcpTooltip();
    }

    // ---- LLM and voice ------------------------------------------------------------------------

    private void OnLlmRequestCompleted(object? sender, LlmRequestInfo info) =>
        Dispatcher.BeginInvoke(() => _llmInsightPane?.AddRequest(info));

    private void OnLlmLoadingStarted() => Dispatcher.BeginInvoke(() => StatusBar.SetContext("Loading LLM provider..."));

    private void OnLlmLoadingCompleted() => Dispatcher.BeginInvoke(() => StatusBar.SetContext("LLM provider ready"));

    private void OnLlmLoadingFailed(string error) => Dispatcher.BeginInvoke(() =>
    {
        StatusBar.SetContext("LLM provider failed to load");
        AppendToConsole("ERROR", "[LLM] " + error);
    });

    /// <summary>A recognized phrase runs the best matching enabled palette command.</summary>
    private void OnSpeechRecognized(string text) => Dispatcher.BeginInvoke(async () =>
    {
        AppendToConsole("INFO", $"[Voice] Heard: {text}");
        var command = _commandRegistry.Search(text).FirstOrDefault(c => c.IsEnabled?.Invoke() != false);
        if (command == null)
        {
            StatusBar.SetContext($"No command matches \"{text}\"");
            return;
        }
        StatusBar.SetContext("Voice: " + command.Name);
        await _commandRegistry.ExecuteAsync(command.Id);
    });

    /// <summary>Starts or stops listening; without a loaded Whisper model it loads the configured one.</summary>
    private void VoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_voiceService.IsListening)
            _voiceService.StopListening();
        else if (_whisperService.IsLoaded)
            _voiceService.StartListening();
        else if (string.IsNullOrWhiteSpace(_appSettings.Get("WhisperModelPath")))
            MessageBox.Show(this, "Choose a Whisper model file in Settings first.", "Voice", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            ApplyWhisperSettings();
        UpdateVoiceButtonState();
    }

    // ---- Keyboard, layout and theme ------------------------------------------------------------

    /// <summary>
    /// App-wide shortcuts: every palette command whose shortcut has a modifier or is a function key
    /// (bare keys such as Space stay with the focused control), the palette and the tab switcher.
    /// The commands are registered once the window has loaded, so this runs after that.
    /// </summary>
    private void InitializeKeyboardBindings()
    {
        Dispatcher.BeginInvoke(() =>
        {
            var converter = new KeyGestureConverter();
            foreach (var command in _commandRegistry.Commands)
            {
                if (command.Shortcut is not { } text || (!text.Contains('+') && !text.StartsWith('F')))
                    continue;
                KeyGesture? gesture;
                try { gesture = converter.ConvertFromInvariantString(text) as KeyGesture; }
                catch (Exception) { continue; } // a shortcut WPF cannot parse stays palette-only
                if (gesture == null) continue;
                var id = command.Id;
                _keyboardManager.Register(gesture.Key, gesture.Modifiers, () => _ = _commandRegistry.ExecuteAsync(id));
            }
            _keyboardManager.Register(Key.P, ModifierKeys.Control | ModifierKeys.Shift, _commandPalette.Toggle);
            _keyboardManager.Register(Key.K, ModifierKeys.Control, _commandPalette.Toggle);
            _keyboardManager.Register(Key.Tab, ModifierKeys.Control, _tabSwitcher.Toggle);
        }, DispatcherPriority.Background);
    }

    /// <summary>Puts the grid picker in the Layout menu: the chosen rows × columns become the document grid.</summary>
    private void InitializeGridPicker()
    {
        var picker = new GridLayoutPicker();
        picker.GridSelected += (rows, cols) =>
        {
            _layoutService.ApplyGridLayout(rows, cols);
            _currentLayout = $"grid{rows}x{cols}";
            picker.Reset();
            SyncMenuState();
        };
        LayoutGridMenuItem.Items.Add(picker);
    }

    /// <summary>The Layout menu items carry the layout name in their Tag.</summary>
    private void LayoutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _currentLayout = (string)((FrameworkElement)sender).Tag;
        switch (_currentLayout)
        {
            case "horizontal": _layoutService.ApplyHorizontalLayout(2); break;
            case "vertical": _layoutService.ApplyVerticalLayout(2); break;
            case "quad": _layoutService.ApplyQuadLayout(); break;
            default: _layoutService.ApplySingleLayout(); break;
        }
        SyncMenuState();
    }

    /// <summary>Switches the theme now (the theme dictionary sits first) and saves it for the next start.</summary>
    private void ThemeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var theme = Enum.Parse<AppTheme>((string)((FrameworkElement)sender).Tag);
        _appSettings.Set("Theme", theme.ToString());
        ThemeService.SetCurrentTheme(theme);
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = ThemeService.GetThemeDictionaryUri(theme) };
        DockingManager.Theme = theme == AppTheme.Dark ? new AvalonDock.Themes.Vs2013DarkTheme() : new AvalonDock.Themes.Vs2013LightTheme();
        ThemeService.ApplyTitleBarTheme(this);
        SyncMenuState();
    }
}
