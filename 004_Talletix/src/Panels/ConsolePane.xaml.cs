/*
 * A log view that appends text to a read-only box and keeps it scrolled to the end. A hint is
 * shown in its place until the first lines arrive, and Clear brings the hint back. When the text
 * grows past a limit, the oldest part is dropped so the box stays a manageable size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

public partial class ConsolePane : System.Windows.Controls.UserControl
{
    private const int MaxVisibleCharacters = 500000;
    private const int RetainedCharactersAfterTrim = 350000;
    
    public ConsolePane()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Append a line of text.
    /// </summary>
    public void AppendLine(string text)
    {
        // Passes the single line through AppendLines, so it gets the same trimming and scrolling.
        AppendLines([text]);
    }

    public void AppendLines(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return;

        if (EmptyHint.Visibility == Visibility.Visible)
        {
            EmptyHint.Visibility = Visibility.Collapsed;
            ConsoleOutput.Visibility = Visibility.Visible;
        }

        // The lines are joined and appended in one call, each ending with a newline; trimming
        // happens before the scroll so the view lands at the true end.
        ConsoleOutput.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
        TrimVisibleOutput();
        ConsoleOutput.ScrollToEnd();
    }
    
    /// <summary>
    /// Append with log level formatting.
    /// </summary>
    public void AppendLine(string level, string message)
    {
        var formatted = $"[{level}] {message}";
        AppendLine(formatted);
    }

    /// <summary>
    /// Nothing is trimmed until the text exceeds 500,000 characters, and then roughly the last
    /// 350,000 are kept. For a length of 500,010 the cut starts at 150,010 and moves past the next
    /// '\n', so the first kept line is whole. Resetting Text moves the caret, so it is put back at
    /// the end.
    /// </summary>
    private void TrimVisibleOutput()
    {
        if (ConsoleOutput.Text.Length <= MaxVisibleCharacters)
            return;

        var start = Math.Max(0, ConsoleOutput.Text.Length - RetainedCharactersAfterTrim);
        var newLine = ConsoleOutput.Text.IndexOf('\n', start);
        if (newLine >= 0)
            start = newLine + 1;

        ConsoleOutput.Text = ConsoleOutput.Text[start..];
        ConsoleOutput.CaretIndex = ConsoleOutput.Text.Length;
    }
    
    /// <summary>
    /// Clear the console.
    /// </summary>
    public void Clear()
    {
        ConsoleOutput.Clear();
        ConsoleOutput.Visibility = Visibility.Collapsed;
        EmptyHint.Visibility = Visibility.Visible;
    }
    
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Clear();
    }
}
