/*
 * Asks the user to confirm dead-lettering a workflow item, optionally insisting on a reason. The
 * item constructor builds the message from the item and always requires a reason. Callers read
 * Reason once the dialog closes with a true result.
 */
using System.Windows;

namespace Talletix.Panels;

public partial class WorkflowLedgerDeadLetterDialog : Window
{
    private readonly bool _requireReason;

    public string Reason => ReasonTextBox.Text;

    public WorkflowLedgerDeadLetterDialog(Talletix.Data.WorkflowItem item)
        : this(
            "Dead Letter Workflow Item",
            $"Dead-letter '{item.WorkflowName}/{item.ItemKey}'?\nCurrent state: {item.Stage} / {item.State}",
            "Dead Letter",
            requireReason: true)
    {
    }

    public WorkflowLedgerDeadLetterDialog(string title, string message, string actionText, bool requireReason)
    {
        InitializeComponent();
        _requireReason = requireReason;

        Title = title;
        PromptTitleLabel.Text = title;
        ItemLabel.Text = message;
        ActionButton.Content = actionText;

        // Focus is deferred to Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) =>
        {
            ReasonTextBox.Focus();
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DeadLetter_Click(object sender, RoutedEventArgs e)
    {
        // A null from NormalizeDeadLetterReason counts as no reason. The window then stays open,
        // shows the error and refocuses the box, leaving DialogResult unset.
        if (_requireReason && WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(Reason) is null)
        {
            ErrorText.Text = "Reason is required.";
            ReasonTextBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
