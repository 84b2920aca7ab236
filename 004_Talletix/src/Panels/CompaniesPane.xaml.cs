/*
 * A grid of company career portals that reports user actions to its host through events instead of
 * acting on them itself. BindPortals attaches an observable collection, and the count label
 * follows that collection's changes. Double-clicking a row, pressing the load button and pressing
 * the mark-browsed button raise NavigateRequested, LoadRequested and MarkBrowsedRequested. The
 * host can then report back through SetStatus and SetProgress.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talletix.Panels;

public partial class CompaniesPane : UserControl
{
    private ObservableCollection<CompanyCareerPortal>? _portals;
    
    public event EventHandler? LoadRequested;
    public event EventHandler<CompanyCareerPortal>? NavigateRequested;
    public event EventHandler<CompanyCareerPortal>? MarkBrowsedRequested;
    
    public CompaniesPane()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Unhooks the previous collection first, so changes to a collection that is no longer shown
    /// cannot rewrite the count. If null is passed, the label keeps its last text.
    /// </summary>
    public void BindPortals(ObservableCollection<CompanyCareerPortal> portals)
    {
        if (_portals != null)
        {
            _portals.CollectionChanged -= OnPortalsChanged;
        }
        
        _portals = portals;
        CompaniesGrid.ItemsSource = portals;
        
        if (_portals != null)
        {
            _portals.CollectionChanged += OnPortalsChanged;
            UpdateCount();
        }
    }
    
    private void OnPortalsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateCount();
    }
    
    private void UpdateCount()
    {
        CountText.Text = $"{_portals?.Count ?? 0} portals";
    }
    
    public CompanyCareerPortal? SelectedPortal => 
        CompaniesGrid.SelectedItem as CompanyCareerPortal;
    
        /// <summary>
        /// Shows the message in the success colour when isSuccess is true, otherwise in the error
        /// colour; each call builds a new brush.
        /// </summary>
        public void SetStatus(string message, bool isSuccess = true)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(
            isSuccess 
                ? (Color)ColorConverter.ConvertFromString("#4CAF50")
                : (Color)ColorConverter.ConvertFromString("#F44336"));
    }
    
    /// <summary>
    /// Select the next portal in the grid.
    /// </summary>
    public void SelectNext()
    {
        // With no selection SelectedIndex is -1, so the first row is selected. An empty grid gives
        // -1 < -1, so nothing changes. The last row stays selected because there is no
        // wrap-around.
        var currentIndex = CompaniesGrid.SelectedIndex;
        if (currentIndex < CompaniesGrid.Items.Count - 1)
        {
            CompaniesGrid.SelectedIndex = currentIndex + 1;
            CompaniesGrid.ScrollIntoView(CompaniesGrid.SelectedItem);
        }
    }
    
    // Event handlers
    private void Load_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LoadRequested?.Invoke(this, EventArgs.Empty);
    }
    
    private void CompaniesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedPortal != null)
        {
            NavigateRequested?.Invoke(this, SelectedPortal);
        }
    }
    
    private void MarkBrowsed_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectedPortal != null)
        {
            MarkBrowsedRequested?.Invoke(this, SelectedPortal);
        }
    }
    
    /// <summary>
    /// Writes to the same label as UpdateCount, so the next collection change replaces this
    /// progress text with the plain count.
    /// </summary>
    public void SetProgress(DiscoveryProgress progress)
    {
        CountText.Text = $"{progress.PortalsBrowsed}/{progress.PortalsTotal} browsed";
    }
}
