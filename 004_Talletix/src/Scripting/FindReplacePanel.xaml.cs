/*
 * Code-behind for a find/replace bar that does no searching itself. It turns typing, option
 * toggles, keys and buttons into events that carry the current find or replace text, and the host
 * reports results back through UpdateMatchCount. Open shows the bar with or without the replace
 * row, and Close hides it and raises CloseRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Services;

namespace Talletix.Scripting;

public partial class FindReplacePanel : UserControl
{
    public event Action<string, bool, bool>? SearchRequested; // text, matchCase, regex
    public event Action? NextRequested;
    public event Action? PreviousRequested;
    public event Action<string>? ReplaceRequested;
    public event Action<string>? ReplaceAllRequested;
    public event Action? CloseRequested;

    public FindReplacePanel()
    {
        InitializeComponent();
    }

    public void Open(bool showReplace)
    {
        Visibility = Visibility.Visible;
        ReplaceRow.Visibility = showReplace ? Visibility.Visible : Visibility.Collapsed;
        FindInput.Focus();
        // Selecting the existing text lets the first keystroke of a new search overwrite the
        // previous one.
        FindInput.SelectAll();
    }

    public void Close()
    {
        Visibility = Visibility.Collapsed;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Update the match count display.
    /// </summary>
    public void UpdateMatchCount(int current, int total)
    {
        // current is zero-based, so current 2 with total 5 shows "3 of 5". When there are no
        // matches, nothing is shown while the find box is empty.
        if (total == 0)
            MatchCountText.Text = string.IsNullOrEmpty(FindInput.Text) ? "" : "No results";
        else
            MatchCountText.Text = $"{current + 1} of {total}";
    }

    private void FindInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchRequested?.Invoke(FindInput.Text, MatchCaseToggle.IsChecked == true, RegexToggle.IsChecked == true);
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // Toggling match case or regex re-raises the search with the same text, so the results
        // reflect the new options.
        SearchRequested?.Invoke(FindInput.Text, MatchCaseToggle.IsChecked == true, RegexToggle.IsChecked == true);
    }

    private void FindInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter must be tested before plain Enter, which would otherwise catch it. The
        // exact-equality check sends Enter with other modifiers, such as Ctrl+Shift, to Next.
        // Setting Handled stops the TextBox from also acting on the key.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            PreviousRequested?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            NextRequested?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void ReplaceInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // There is no modifier check here, so Shift+Enter also requests a replace.
        if (e.Key == Key.Enter)
        {
            ReplaceRequested?.Invoke(ReplaceInput.Text);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => PreviousRequested?.Invoke();
    private void Next_Click(object sender, RoutedEventArgs e) => NextRequested?.Invoke();
    private void Replace_Click(object sender, RoutedEventArgs e) => ReplaceRequested?.Invoke(ReplaceInput.Text);
    private void ReplaceAll_Click(object sender, RoutedEventArgs e) => ReplaceAllRequested?.Invoke(ReplaceInput.Text);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
