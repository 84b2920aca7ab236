/*
 * Shows a script read-only while it is being debugged and reports the user's debug commands as
 * events, without acting on the debugger itself. SetDebugger subscribes to the debugger's Paused
 * and Resumed events and copies the editor's breakpoints into it. Later breakpoint toggles in the
 * editor are mirrored to the debugger through OnBreakpointToggled. Pause and resume notifications
 * run on the UI thread through Dispatcher.Invoke, where they move the current line, fill the
 * variables list, set the status text and enable or disable the four command buttons. Keyboard
 * shortcuts work only while those buttons are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Scripting;

namespace Talletix.Panels;

public partial class ScriptDebugPanel : UserControl
{
    /// <summary>
    /// Null means no debugger is attached; breakpoint toggles are then only raised as events.
    /// </summary>
    private IScriptDebugger? _debugger;
    private string? _currentScript;

    public event Action? ContinueClicked;
    public event Action? StepIntoClicked;
    public event Action? StepOverClicked;
    public event Action? StopClicked;
    public event Action<int>? BreakpointToggled;

    public ScriptDebugPanel()
    {
        InitializeComponent();

        // Wire up editor breakpoint events
        ScriptEditor.BreakpointToggled += OnBreakpointToggled;

        // Starts with every command button disabled, since nothing is paused yet.
        UpdateButtonStates(isPaused: false);
    }

    /// <summary>
    /// Raises the event first, then reads the editor's state after the toggle to choose between
    /// setting and clearing, so the debugger follows whatever the editor now holds for that line.
    /// </summary>
    private void OnBreakpointToggled(int line)
    {
        BreakpointToggled?.Invoke(line);

        // Sync with debugger
        if (_debugger != null)
        {
            if (ScriptEditor.HasBreakpoint(line))
            {
                _debugger.SetBreakpoint(line);
            }
            else
            {
                _debugger.ClearBreakpoint(line);
            }
        }
    }

    /// <summary>
    /// Handlers are removed from the previous debugger before the new one is stored, so an old
    /// debugger can no longer drive this panel. Passing null only detaches. Breakpoints already in
    /// the editor are pushed to the new debugger; none are cleared from the old one.
    /// </summary>
    public void SetDebugger(IScriptDebugger? debugger)
    {
        if (_debugger != null)
        {
            _debugger.Paused -= OnDebuggerPaused;
            _debugger.Resumed -= OnDebuggerResumed;
        }

        _debugger = debugger;

        if (_debugger != null)
        {
            _debugger.Paused += OnDebuggerPaused;
            _debugger.Resumed += OnDebuggerResumed;

            // Copy breakpoints from editor to debugger
            foreach (var line in ScriptEditor.Breakpoints)
            {
                _debugger.SetBreakpoint(line);
            }
        }
    }

    public void LoadScript(string script, ScriptLanguage language)
    {
        _currentScript = script;

        ScriptEditor.Language = language;
        ScriptEditor.Text = script;
        ScriptEditor.IsReadOnly = true; // Debug view is read-only

        LanguageLabel.Text = language.ToString();
        StatusText.Text = "Ready";
    }

    /// <summary>
    /// Returns the panel to an empty, idle state, with no breakpoints, no variables and the command
    /// buttons disabled.
    /// </summary>
    public void Clear()
    {
        _currentScript = null;
        ScriptEditor.Clear();
        ScriptEditor.HighlightedLine = -1;
        ScriptEditor.ClearAllBreakpoints();
        VariablesList.ItemsSource = null;
        StatusText.Text = "";
        UpdateButtonStates(isPaused: false);
    }

    public void SetCurrentLine(int line)
    {
        ScriptEditor.SetCurrentLine(line);
    }

    public void SetVariables(IReadOnlyDictionary<string, object?>? variables)
    {
        VariablesList.ItemsSource = variables;
    }

    public void SetStatus(string status)
    {
        StatusText.Text = status;
    }

    /// <summary>
    /// All four buttons share one enabled state. OnKeyDown reads ContinueButton.IsEnabled as its
    /// paused flag, so this method also gates the shortcuts.
    /// </summary>
    public void UpdateButtonStates(bool isPaused)
    {
        ContinueButton.IsEnabled = isPaused;
        StepIntoButton.IsEnabled = isPaused;
        StepOverButton.IsEnabled = isPaused;
        StopButton.IsEnabled = isPaused;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update on the UI thread and blocks the calling thread until it
    /// finishes.
    /// </summary>
    private void OnDebuggerPaused(ScriptPauseInfo info)
    {
        Dispatcher.Invoke(() =>
        {
            // Update UI to show we're paused
            SetCurrentLine(info.Location.Line);
            UpdateButtonStates(isPaused: true);

            var reason = info.Reason switch
            {
                PauseReason.Step => "Stepped",
                PauseReason.Breakpoint => "Hit breakpoint",
                PauseReason.ApiCall => $"API call: {info.ApiCallName}",
                PauseReason.Exception => $"Exception: {info.ErrorMessage}",
                PauseReason.Debugger => "Debugger statement",
                _ => "Paused"
            };
            SetStatus($"{reason} at line {info.Location.Line}");

            // Update local variables
            if (_debugger != null)
            {
                // Locals are fetched inside the dispatched call, while the debugger is still
                // paused.
                SetVariables(_debugger.GetLocalVariables());
            }
        });
    }

    private void OnDebuggerResumed()
    {
        Dispatcher.Invoke(() =>
        {
            UpdateButtonStates(isPaused: false);
            SetStatus("Running...");
        });
    }

    /// <summary>
    /// The button handlers only raise events; the owner decides how to continue, step or stop.
    /// </summary>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        ContinueClicked?.Invoke();
    }

    private void StepIntoButton_Click(object sender, RoutedEventArgs e)
    {
        StepIntoClicked?.Invoke();
    }

    private void StepOverButton_Click(object sender, RoutedEventArgs e)
    {
        StepOverClicked?.Invoke();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        StopClicked?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Only process keyboard shortcuts when debugger is paused
        if (!ContinueButton.IsEnabled)
            return;

        // WPF reports F10, and keys pressed with Alt, as Key.System with the real key in
        // SystemKey. Reading SystemKey lets F10 reach its case.
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            case Key.F5:
                // F5 with any other modifier combination, such as Ctrl, falls through unhandled.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    ContinueClicked?.Invoke();
                    e.Handled = true;
                }
                else if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    StopClicked?.Invoke();
                    e.Handled = true;
                }
                break;

            case Key.F10:
                // F10 and F11 fire whatever modifiers are held.
                StepOverClicked?.Invoke();
                e.Handled = true;
                break;

            case Key.F11:
                StepIntoClicked?.Invoke();
                e.Handled = true;
                break;
        }
    }
}
