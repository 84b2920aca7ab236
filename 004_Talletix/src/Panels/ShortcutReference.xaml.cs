/*
 * Shows the registry's commands in a window as a searchable list grouped by category. The
 * constructor sorts the commands by category and then name, and wraps them in a collection view
 * grouped on Category with FilterCommand as its filter. Each search-box edit refreshes that view
 * so the filter runs again. Escape or the close button shuts the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Key = System.Windows.Input.Key;

namespace Talletix.Panels;

public partial class ShortcutReference : Window
{
    private readonly ICollectionView _view;

    public ShortcutReference(CommandRegistry registry)
    {
        InitializeComponent();

        // Get all commands sorted by category and name
        var commands = registry.Commands
            .OrderBy(c => c.Category)
            .ThenBy(c => c.Name)
            .ToList();

        // Setup collection view with grouping
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(commands);
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PaletteCommand.Category)));
        _view.Filter = FilterCommand;

        CommandList.ItemsSource = _view;

        // Focus search box
        Loaded += (_, _) => SearchBox.Focus();
    }

    private bool FilterCommand(object obj)
    {
        // Any item that is not a PaletteCommand is hidden.
        if (obj is not PaletteCommand cmd)
            return false;

        var searchText = SearchBox.Text;
        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        var search = searchText.ToLowerInvariant();
        // Matches as a case-insensitive substring of the name, description or shortcut, so "sav"
        // matches "Save File". A null description or shortcut never matches.
        return cmd.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               (cmd.Description?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (cmd.Shortcut?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The view does not re-run its filter when the text changes, so the search box has to
        // trigger it here.
        _view.Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking Escape handled keeps it from reaching other handlers.
            e.Handled = true;
        }
    }
}
