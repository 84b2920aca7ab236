/*
 * Runs cmd.exe as a child process with redirected streams. Lines typed in the input box go to its
 * standard input, and its output and error lines are appended to the output box on the UI thread.
 * _shell holds the live process or null; a null shell is started on the next Enter, when the pane
 * becomes visible, or on a workspace change while visible.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Services;

namespace Talletix.Panels;

/// <summary>
/// An embedded shell (cmd.exe) whose working directory is the open workspace. The shell starts when
/// the pane is first shown and is restarted in the new folder when another workspace opens.
/// </summary>
public partial class TerminalPane : UserControl, IDisposable
{
    /// <summary>
    /// Once the text passes 200,000 characters only the last 100,000 are kept, so trimming happens
    /// once per 100,000 new characters rather than on every line.
    /// </summary>
    private const int MaxOutputChars = 200_000;
    private readonly IWorkspaceRuntimeController _workspaces;
    private readonly List<string> _history = [];
    private int _historyIndex;
    private Process? _shell;

    public TerminalPane(IWorkspaceRuntimeController workspaces)
    {
        _workspaces = workspaces;
        InitializeComponent();
        IsVisibleChanged += (_, _) => { if (IsVisible && _shell == null) StartShell(); };
        // The restart is posted to the dispatcher so it runs on the UI thread.
        _workspaces.WorkspaceOpened += _ => Dispatcher.BeginInvoke(new Action(RestartShell));
    }

    /// <summary>
    /// Falls back to the user profile folder when no workspace is open or its root folder no longer
    /// exists.
    /// </summary>
    private string WorkingDirectory =>
        _workspaces.CurrentWorkspace?.RootPath is { } root && Directory.Exists(root)
            ? root
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private void StartShell()
    {
        var info = new ProcessStartInfo("cmd.exe")
        {
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        try
        {
            // EnableRaisingEvents is required for the Exited event to fire.
            var shell = new Process { StartInfo = info, EnableRaisingEvents = true };
            shell.OutputDataReceived += (_, e) => { if (e.Data != null) Append(e.Data); };
            shell.ErrorDataReceived += (_, e) => { if (e.Data != null) Append(e.Data); };
            // Clearing _shell on exit makes the next Enter start a fresh shell.
            shell.Exited += (_, _) => { Append("[shell exited]"); _shell = null; };
            shell.Start();
            shell.BeginOutputReadLine();
            shell.BeginErrorReadLine();
            _shell = shell;
            // The prompt is set once from the start folder and does not follow later cd commands.
            PromptText.Text = info.WorkingDirectory + ">";
        }
        catch (Exception ex)
        {
            Append("Could not start the shell: " + ex.Message);
        }
    }

    private void RestartShell()
    {
        StopShell();
        if (IsVisible) StartShell();
    }

    private void StopShell()
    {
        var shell = _shell;
        // The field is cleared first, so no command is written to the shell being killed.
        _shell = null;
        if (shell == null) return;
        // Kill(true) ends the whole process tree; the exception covers a process that is already
        // gone.
        try { if (!shell.HasExited) shell.Kill(true); } catch (InvalidOperationException) { }
        shell.Dispose();
    }

    /// <summary>
    /// Output events arrive on reader threads, so each line is posted to the dispatcher.
    /// </summary>
    private void Append(string line) => Dispatcher.BeginInvoke(new Action(() =>
    {
        OutputBox.AppendText(line + Environment.NewLine);
        // Old output is trimmed so a chatty command cannot grow the box without bound.
        if (OutputBox.Text.Length > MaxOutputChars)
            OutputBox.Text = OutputBox.Text[^(MaxOutputChars / 2)..];
        OutputBox.ScrollToEnd();
    }));

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                var command = InputBox.Text;
                InputBox.Clear();
                // Empty lines are sent but not recorded. The index moves past the last entry, so
                // with history [a, b], Up shows b, Up again shows a, then Down shows b and Down
                // once more clears the box.
                if (command.Length > 0) { _history.Add(command); _historyIndex = _history.Count; }
                if (_shell == null) StartShell();
                Append(PromptText.Text + command);
                _shell?.StandardInput.WriteLine(command);
                e.Handled = true;
                break;
            case Key.Up when _historyIndex > 0:
                InputBox.Text = _history[--_historyIndex];
                InputBox.CaretIndex = InputBox.Text.Length;
                e.Handled = true;
                break;
            case Key.Down when _historyIndex < _history.Count:
                _historyIndex++;
                InputBox.Text = _historyIndex < _history.Count ? _history[_historyIndex] : "";
                InputBox.CaretIndex = InputBox.Text.Length;
                e.Handled = true;
                break;
        }
    }

    public void Dispose() => StopShell();
}
