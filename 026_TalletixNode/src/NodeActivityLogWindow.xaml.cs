/*
 * Shows the activity log in a window that filters entries by the search box and appends matching
 * new entries live as the service raises them. It hides instead of closing unless the application
 * is shutting down. The whole text is rebuilt on load, on a search change and after a clear, which
 * keeps the display in step with the service's buffer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Node;

public partial class NodeActivityLogWindow : Window
{
    private readonly NodeActivityLogService _activity;

    public NodeActivityLogWindow(NodeActivityLogService activity)
    {
        _activity = activity;
        InitializeComponent();
        Loaded += (_, _) => Refresh();
        _activity.EntryLogged += OnEntryLogged;
        // Closing only hides the window, so the same instance and its subscription can be shown
        // again; during application shutdown the close goes ahead.
        Closing += (_, e) =>
        {
            if (Application.Current?.Dispatcher.HasShutdownStarted == true)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        };
    }

    private void Refresh()
    {
        var entries = _activity.Search(SearchText.Text);
        ActivityText.Text = string.Join(Environment.NewLine, entries.Select(entry => entry.Format()));
        ActivityText.ScrollToEnd();
    }

    private void OnEntryLogged(NodeActivityEntry entry)
    {
        // EntryLogged can fire on any logging thread, so the text box is updated through the
        // dispatcher, and each new entry is checked against the current filter first.
        Dispatcher.Invoke(() =>
        {
            if (!NodeActivityLogService.Matches(entry, SearchText.Text))
            {
                return;
            }

            if (ActivityText.Text.Length > 0)
            {
                ActivityText.AppendText(Environment.NewLine);
            }

            ActivityText.AppendText(entry.Format());
            ActivityText.ScrollToEnd();
        });
    }

    private void SearchText_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(ActivityText.SelectedText))
        {
            Clipboard.SetText(ActivityText.SelectedText);
        }
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(ActivityText.Text))
        {
            Clipboard.SetText(ActivityText.Text);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Clears the shared buffer itself, so every reader of the service loses the entries, not
        // just this view.
        _activity.Clear();
        Refresh();
    }
}
