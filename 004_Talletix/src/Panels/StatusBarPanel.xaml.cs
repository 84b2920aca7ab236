/*
 * A WPF status bar control that shows the current app mode as a colored indicator with a label and
 * keyboard hint, alongside context text, a center message, a step counter, a trigger count and a
 * workflow name. Callers push state in through the public setters, and nothing is read back from
 * the control. SetMode overwrites the keyboard hint and the context text, so a later
 * SetKeyboardHint or SetContext call is needed for custom text to persist. The cancel button is
 * visible only in Picker mode, and clicking it raises CancelPickerRequested for the host to act
 * on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talletix.Panels;

/// <summary>
/// Interaction logic for StatusBarPanel.xaml
/// </summary>
public partial class StatusBarPanel : UserControl
{
    public event EventHandler? CancelPickerRequested;

    public StatusBarPanel()
    {
        // Named elements exist only after this call, so SetMode must come after it.
        InitializeComponent();
        // Starting in Ready fills the indicator and hint and hides the cancel button before any
        // caller sets a mode.
        SetMode(AppMode.Ready);
    }

    public void SetMode(AppMode mode, string? context = null)
    {
        // Computed before the switch so the button is updated for every mode value, including ones
        // with no case below.
        CancelPickerButton.Visibility = mode == AppMode.Picker ? Visibility.Visible : Visibility.Collapsed;

        // A mode with no matching case leaves the indicator color, label and hint from the
        // previous call unchanged.
        switch (mode)
        {
            case AppMode.Ready:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                ModeText.Text = "READY";
                KeyboardHint.Text = "F1: Toggle overlay";
                break;
            case AppMode.Recording:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                ModeText.Text = "RECORDING";
                KeyboardHint.Text = "Click elements to record actions";
                break;
            case AppMode.Playback:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3));
                ModeText.Text = "PLAYBACK";
                KeyboardHint.Text = "Space: Next step | Esc: Stop";
                break;
            case AppMode.Picker:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                ModeText.Text = "PICKER";
                KeyboardHint.Text = "Click element to select | Esc: Cancel";
                break;
            case AppMode.WaitingUser:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0));
                ModeText.Text = "WAITING";
                KeyboardHint.Text = "Space: Continue | S: Skip | R: Retry";
                break;
            case AppMode.Listening:
                ModeIndicator.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x6F, 0x00));
                ModeText.Text = "LISTENING";
                KeyboardHint.Text = "Click Mic to stop listening";
                break;
        }

        // Defaults to empty, so calling SetMode without a context clears text set earlier by
        // SetContext.
        ContextText.Text = context ?? "";
    }

    private void CancelPickerButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscribers the click does nothing.
        CancelPickerRequested?.Invoke(this, EventArgs.Empty);
    }

    public void SetContext(string message)
    {
        ContextText.Text = message ?? "";
    }

    public void SetCenterMessage(string message)
    {
        CenterMessage.Text = message ?? "";
    }

    public void SetStepCount(int current, int total)
    {
        // A total of zero or less clears the counter; current is not checked, so (0, 5) shows
        // "Step 0/5".
        if (total > 0)
        {
            StepCountText.Text = $"Step {current}/{total}";
        }
        else
        {
            StepCountText.Text = "";
        }
    }

    public void SetTriggerCount(int count)
    {
        TriggerIndicator.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even while hidden: 1 gives "⚡ 1 trigger", 3 gives "⚡ 3 triggers".
        TriggerCountText.Text = $"⚡ {count} trigger{(count != 1 ? "s" : "")}";
    }

    public void SetKeyboardHint(string hint)
    {
        KeyboardHint.Text = hint ?? "";
    }

    /// <summary>
    /// Sets the workflow name that was launched
    /// </summary>
    public void SetWorkflowName(string? name)
    {
        // Null or empty only hides the indicator; the previous name text stays in place behind it.
        if (string.IsNullOrEmpty(name))
        {
            WorkflowIndicator.Visibility = Visibility.Collapsed;
        }
        else
        {
            WorkflowIndicator.Visibility = Visibility.Visible;
            WorkflowNameText.Text = $"⚙ {name}";
        }
    }
}
