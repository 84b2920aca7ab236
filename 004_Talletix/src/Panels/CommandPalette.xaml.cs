/*
 * A pop-up search window for running registered commands by keyboard. Show centers it over the
 * owner, clears the query and fills the results from the registry's Search, and each keystroke in
 * the search box refreshes that list. Enter or a double-click hides the window, awaits the
 * registry's ExecuteAsync for the selected command's Id, then raises CommandExecuted. SetRegistry
 * and SetOwnerWindow are meant to be called before Show: with no registry the list stays empty,
 * and with no owner the window keeps its current position. Escape, losing activation and clicking
 * the backdrop all hide the window rather than close it, so one instance can be shown again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

namespace Talletix.Panels;

public partial class CommandPalette : Window
{
    private CommandRegistry? _registry;
    private Window? _ownerWindow;
    
    public event EventHandler<string>? CommandExecuted;
    public Action? OnShown { get; set; }
    
    public CommandPalette()
    {
        InitializeComponent();
    }
    
    public void SetRegistry(CommandRegistry registry)
    {
        _registry = registry;
    }
    
    public void SetOwnerWindow(Window owner)
    {
        _ownerWindow = owner;
        Owner = owner;
    }
    
    /// <summary>
    /// Hides Window.Show, so this runs only when called through a CommandPalette reference.
    /// UpdateResults is called directly because clearing an already empty box raises no
    /// TextChanged. Focus is set after base.Show because a hidden window cannot take keyboard
    /// focus.
    /// </summary>
    public new void Show()
    {
        PositionOverOwner();
        SearchBox.Text = "";
        UpdateResults();
        base.Show();
        SearchBox.Focus();
        OnShown?.Invoke();
    }
    
    public void Toggle()
    {
        if (IsVisible)
            Hide();
        else
            Show();
    }
    
    /// <summary>
    /// Wraps Toggle for callers that expect a bool result; it always returns true.
    /// </summary>
    public bool ToggleAction()
    {
        Toggle();
        return true;
    }
    
    /// <summary>
    /// Centers horizontally and sits 50 pixels below the owner's top edge: an owner at Left 100 and
    /// Width 1000 with a palette Width of 600 gives Left = 100 + (1000 - 600) / 2 = 300.
    /// </summary>
    private void PositionOverOwner()
    {
        if (_ownerWindow == null) return;
        
        Left = _ownerWindow.Left + (_ownerWindow.Width - Width) / 2;
        Top = _ownerWindow.Top + 50;
    }
    
    private void UpdateResults()
    {
        if (_registry == null)
        {
            ResultsList.ItemsSource = null;
            return;
        }
        
        var query = SearchBox.Text;
        var results = _registry.Search(query);
        ResultsList.ItemsSource = results;
        
        // Preselecting the first match lets Enter run it straight away; with no matches nothing is
        // selected, so Enter does nothing.
        if (results.Count > 0)
            ResultsList.SelectedIndex = 0;
    }
    
    private async Task ExecuteSelectedCommand()
    {
        if (ResultsList.SelectedItem is PaletteCommand command && _registry != null)
        {
            // The palette hides before the command runs, so it is out of the way while the command
            // works; CommandExecuted fires only after ExecuteAsync completes.
            Hide();
            await _registry.ExecuteAsync(command.Id);
            CommandExecuted?.Invoke(this, command.Id);
        }
    }
    
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateResults();
    }
    
    /// <summary>
    /// Handled in the preview phase so arrow keys, Tab and Enter move the list selection while
    /// focus stays in the search box. Setting Handled stops the text box from also acting on these
    /// keys.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
        case Key.Escape:
            Hide();
            e.Handled = true;
            break;
        case Key.Enter:
            // The task is discarded so the key handler returns at once instead of waiting for the
            // command.
            _ = ExecuteSelectedCommand();
            e.Handled = true;
            break;
        case Key.Up:
            if (ResultsList.SelectedIndex > 0)
            {
                ResultsList.SelectedIndex--;
                ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            }
            e.Handled = true;
            break;
        case Key.Down:
            if (ResultsList.SelectedIndex < ResultsList.Items.Count - 1)
            {
                ResultsList.SelectedIndex++;
                ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            }
            e.Handled = true;
            break;
        // Tab moves down and Shift+Tab moves up, stopping at either end without wrapping.
        case Key.Tab:
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (ResultsList.SelectedIndex > 0)
                    ResultsList.SelectedIndex--;
            }
            else
            {
                if (ResultsList.SelectedIndex < ResultsList.Items.Count - 1)
                    ResultsList.SelectedIndex++;
            }
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            e.Handled = true;
            break;
        }
    }
    
    private void Window_Deactivated(object sender, EventArgs e)
    {
        Hide();
    }
    
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Hide();
    }
    
    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sends focus back to the search box after a mouse selection, so typing keeps refining the
        // query.
        SearchBox.Focus();
    }
    
    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _ = ExecuteSelectedCommand();
    }
}
