/*
 * Runs full-text queries against the index service set through SearchService and lists the hits
 * with a one-line preview. Setting the service resets the pane, and Enter in the query box runs a
 * search.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

/// <summary>
/// Search over the open workspace's full-text index. Without an open workspace (SearchService null)
/// the pane is disabled.
/// </summary>
public partial class SearchPane : UserControl
{
    /// <summary>
    /// This display-only first entry of the collection list is passed as a null collection when a
    /// search runs with it selected.
    /// </summary>
    private const string AllCollections = "(all)";
    private ISearchIndexService? _searchService;

    public IConsoleLogger? Logger { get; set; }

    public ISearchIndexService? SearchService
    {
        get => _searchService;
        set
        {
            _searchService = value;
            IsEnabled = value != null;
            ResultsList.ItemsSource = null;
            CollectionCombo.ItemsSource = value == null ? null : new[] { AllCollections }.Concat(value.GetCollections()).ToList();
            CollectionCombo.SelectedIndex = value == null ? -1 : 0;
            StatusText.Text = value == null ? "Open a workspace to search its index." : $"{value.Count(null)} documents indexed";
        }
    }

    public SearchPane()
    {
        InitializeComponent();
        // Running the setter with null makes the pane start disabled with its hint text.
        SearchService = null;
    }

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _searchService == null || string.IsNullOrWhiteSpace(QueryBox.Text)) return;
        var collection = CollectionCombo.SelectedItem as string;
        try
        {
            var results = _searchService.Search(QueryBox.Text, 100, 0, collection == AllCollections ? null : collection);
            // The preview joins every field but key and collection with " · " and turns newlines
            // into spaces, so each row stays on one line.
            ResultsList.ItemsSource = results.Select(r => new
            {
                r.Key, r.Collection, r.Score,
                Preview = string.Join(" · ", r.Fields.Where(f => f.Key != "key" && f.Key != "collection").Select(f => f.Value)).Replace('\n', ' '),
            }).ToList();
            StatusText.Text = $"{results.Count} results";
        }
        catch (Exception ex)
        {
            // A malformed query (e.g. an unbalanced quote) is reported, not thrown.
            StatusText.Text = "Search failed: " + ex.Message;
            Logger?.Log("WARN", $"[Search] {ex.Message}");
        }
    }
}
