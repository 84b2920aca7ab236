/*
 * Modal prompt for a line number in 1..MaxLine that returns it in SelectedLine with a true
 * DialogResult. Enter and the Go button share one validation path, and bad input keeps the dialog
 * open with an error message.
 */
using System.Windows;
using System.Windows.Input;

namespace Talletix.Panels;

public partial class GoToLineDialog : Window
{
    public int SelectedLine { get; private set; }
    public int MaxLine { get; }

    public GoToLineDialog(int maxLine, int currentLine = 1)
    {
        InitializeComponent();
        MaxLine = maxLine;
        PromptText.Text = $"Line number (1-{maxLine}):";
        LineNumberBox.Text = currentLine.ToString();
        LineNumberBox.SelectAll();
        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // window is shown.
        Loaded += (_, _) => LineNumberBox.Focus();
    }

    private void LineNumberBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only allow digits
        e.Handled = !int.TryParse(e.Text, out _);
    }

    private void LineNumberBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Go_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // Typed text is filtered per chunk, so the whole box is parsed again here. With MaxLine
        // 120, inputs 0 and 121 both show the error and keep the dialog open.
        if (!int.TryParse(LineNumberBox.Text, out var line) || line < 1 || line > MaxLine)
        {
            ErrorText.Text = $"Enter a number between 1 and {MaxLine}";
            LineNumberBox.Focus();
            LineNumberBox.SelectAll();
            return;
        }

        SelectedLine = line;
        DialogResult = true;
        Close();
    }
}
