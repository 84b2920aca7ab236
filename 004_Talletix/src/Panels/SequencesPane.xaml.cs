using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Actions;

namespace Talletix.Panels;

/// <summary>
/// Panel for managing saved action sequences
/// </summary>
public partial class SequencesPane : UserControl
{
    public SequencesPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bind the sequences collection to the list view
    /// </summary>
    public void BindSequences(System.Collections.ObjectModel.ObservableCollection<ActionSequence> sequences)
    {
        // Skip reassigning the same collection, since setting ItemsSource again makes the list
        // view rebuild its items and can drop the current selection.
        if (SequencesListView.ItemsSource != sequences)
        {
            SequencesListView.ItemsSource = sequences;
        }
    }

    /// <summary>
    /// Get the currently selected sequence
    /// </summary>
    public ActionSequence? SelectedSequence => SequencesListView.SelectedItem as ActionSequence;

    /// <summary>
    /// Event raised when user requests refresh
    /// </summary>
    public event EventHandler? RefreshRequested;

    /// <summary>
    /// Event raised when user double-clicks to load a sequence
    /// </summary>
    public event EventHandler<ActionSequence>? LoadSequenceRequested;

    /// <summary>
    /// Event raised when user requests to edit a sequence
    /// </summary>
    public event EventHandler<ActionSequence>? EditSequenceRequested;

    /// <summary>
    /// Event raised when user requests to delete a sequence
    /// </summary>
    public event EventHandler<ActionSequence>? DeleteSequenceRequested;

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A double-click on empty space or a header still lands here; with nothing selected, no load
    /// is requested.
    /// </summary>
    private void SequencesListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedSequence != null)
        {
            LoadSequenceRequested?.Invoke(this, SelectedSequence);
        }
    }

    /// <summary>
    /// Same event as a double-click, so subscribers cannot tell whether a load came from the menu
    /// or from the mouse.
    /// </summary>
    private void LoadSequence_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSequence != null)
        {
            LoadSequenceRequested?.Invoke(this, SelectedSequence);
        }
    }

    /// <summary>
    /// Only the row selected when the menu opened is passed on; the pane itself never changes or
    /// removes the sequence.
    /// </summary>
    private void EditSequence_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSequence != null)
        {
            EditSequenceRequested?.Invoke(this, SelectedSequence);
        }
    }

    private void DeleteSequence_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSequence != null)
        {
            DeleteSequenceRequested?.Invoke(this, SelectedSequence);
        }
    }
}
