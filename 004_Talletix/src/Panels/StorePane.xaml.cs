/*
 * A WPF user control for browsing and managing the documents held in a script store repository.
 * Assigning StoreRepository shows or hides an empty-state overlay and the Browse and Manage
 * panels, then rebuilds the collection dropdown. In the Browse view, RefreshDocuments loads the
 * selected collection through one of three repository calls, chosen by the search text. The Manage
 * view lists each collection with its document count and lets the user jump to browsing a
 * collection or clear it. Every handler shares the _repo field and returns early when it is null,
 * and repository errors go to the optional Logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Panels
{
    public partial class StorePane : UserControl
    {
        /// <summary>
        /// Assigned only through StoreRepository. Each method that calls the repository checks it
        /// for null first.
        /// </summary>
        private IScriptStoreRepository? _repo;

        public IConsoleLogger? Logger { get; set; }

        public IScriptStoreRepository? StoreRepository
        {
            get => _repo;
            set
            {
                _repo = value;
                // Dispatcher.Invoke runs these UI updates on the control's own thread, so the
                // property can be assigned from a background thread. When it is already on the UI
                // thread, the delegate runs directly.
                Dispatcher.Invoke(() =>
                {
                    var hasRepo = _repo != null;
                    if (!hasRepo)
                    {
                        EmptyStateLabel.Text = "Open a workspace to browse the store";
                        EmptyStateOverlay.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        EmptyStateOverlay.Visibility = Visibility.Collapsed;
                    }

                    // A panel is visible only when a repository exists and its segment is checked,
                    // so assigning null hides both panels.
                    BrowsePanel.Visibility = hasRepo && SegBrowse.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    ManagePanel.Visibility = hasRepo && SegManage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                    if (hasRepo)
                    {
                        // With a repository present, the overlay is left to RefreshCollections,
                        // which shows it again with a "no data" message when there are no
                        // collections.
                        RefreshCollections();
                        return;
                    }

                    // Without a repository, both lists and the detail panel are cleared so
                    // documents from a previous workspace do not stay on screen.
                    DocsListView.ItemsSource = null;
                    CollectionListView.ItemsSource = null;
                    DetailPanel.Visibility = Visibility.Collapsed;
                });
            }
        }

        public StorePane()
        {
            InitializeComponent();
        }

        private void Segment_Changed(object sender, RoutedEventArgs e)
        {
            // The panel fields can still be null if this handler fires while the XAML is loading,
            // so it does nothing until both exist.
            if (BrowsePanel == null || ManagePanel == null) return;
            if (SegBrowse.IsChecked == true)
            {
                BrowsePanel.Visibility = _repo != null ? Visibility.Visible : Visibility.Collapsed;
                ManagePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                BrowsePanel.Visibility = Visibility.Collapsed;
                ManagePanel.Visibility = _repo != null ? Visibility.Visible : Visibility.Collapsed;
                // The Manage view is reloaded each time its segment is entered, so its counts
                // reflect deletions made in Browse.
                if (_repo != null) RefreshManageView();
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                RefreshDocuments();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e) => RefreshDocuments();

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshCollections();
            RefreshDocuments();
        }

        private void CollectionFilter_Changed(object sender, SelectionChangedEventArgs e) => RefreshDocuments();

        private void RefreshDocuments()
        {
            if (_repo == null) return;
            var collection = GetSelectedCollection();
            // When no collection is selected, for example because the dropdown is empty, the list
            // is cleared and the count shows 0.
            if (string.IsNullOrEmpty(collection))
            {
                DocsListView.ItemsSource = null;
                UpdateDocCount(0);
                return;
            }
            try
            {
                var searchText = SearchBox.Text?.Trim();
                IEnumerable<StoreDocument> docs;
                // Text starting with "{" is parsed as a structured query. Any other non-empty text
                // goes to Search, and empty text lists the collection by "updatedAt". Search and
                // List return at most 500 documents, starting from offset 0.
                if (LooksLikeStoreQuery(searchText))
                    docs = _repo.Query(collection, StoreDocumentQueryParser.Parse(searchText));
                else if (!string.IsNullOrEmpty(searchText))
                    docs = _repo.Search(collection, searchText, 0, 500);
                else
                    docs = _repo.List(collection, 0, 500, "updatedAt", false);

                var display = docs.Select(d => new StoreDocDisplay(d)).ToList();
                DocsListView.ItemsSource = display;
                // The label shows the collection's total from Count, not the number listed. A
                // 1200-document collection shows "1200 docs" while at most 500 rows appear, and a
                // search matching 3 still shows 1200.
                UpdateDocCount(_repo.Count(collection));
            }
            catch (Exception ex)
            {
                // A failure, including a query that fails to parse, is only logged, and the list
                // keeps its previous contents.
                Logger?.Log("ERROR", $"Failed to load documents: {ex.Message}");
            }
        }

        private void DocsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DocsListView.SelectedItem is StoreDocDisplay item)
            {
                DetailPanel.Visibility = Visibility.Visible;
                // The "o" format prints the full round-trip ISO 8601 timestamp, unlike the short
                // times shown in the list.
                DetailHeader.Text = $"Key: {item.Key}  |  Collection: {item.Doc.Collection}  |  Created: {item.Doc.CreatedAt:o}  |  Updated: {item.Doc.UpdatedAt:o}";
                try
                {
                    // If pretty-printing throws, the compact JSON form is shown instead.
                    DetailTextBox.Text = StoreDocumentData.ToPrettyJson(item.Doc.BsonData);
                }
                catch
                {
                    DetailTextBox.Text = StoreDocumentData.ToJson(item.Doc.BsonData);
                }
            }
            else
            {
                DetailPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void CopyKey_Click(object sender, RoutedEventArgs e)
        {
            if (DocsListView.SelectedItem is StoreDocDisplay item)
                Clipboard.SetText(item.Key);
        }

        private void CopyData_Click(object sender, RoutedEventArgs e)
        {
            if (DocsListView.SelectedItem is StoreDocDisplay item)
                Clipboard.SetText(StoreDocumentData.ToPrettyJson(item.Doc.BsonData));
        }

        /// <summary>
        /// This and the detail-pane button both act on the list's current selection rather than on
        /// a row passed in.
        /// </summary>
        private void DeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (DocsListView.SelectedItem is not StoreDocDisplay item) return;
            DeleteDoc(item);
        }

        private void DetailDeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (DocsListView.SelectedItem is not StoreDocDisplay item) return;
            DeleteDoc(item);
        }

        private void DeleteDoc(StoreDocDisplay display)
        {
            if (_repo == null) return;
            // Deletion happens only after an explicit Yes; closing the box or choosing No cancels
            // it.
            var result = MessageBox.Show($"Delete document '{display.Key}' from '{display.Doc.Collection}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                _repo.Delete(display.Doc.Collection, display.Key);
                // The list and count are reloaded before the success is logged, so a failure in
                // either call is logged as a delete failure.
                RefreshDocuments();
                Logger?.Log("INFO", $"Deleted document: {display.Doc.Collection}/{display.Key}");
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", $"Delete failed: {ex.Message}");
            }
        }

        private void ManageRefresh_Click(object sender, RoutedEventArgs e) => RefreshManageView();

        /// <summary>
        /// Makes one Count call per collection. For example, collections a with 3 documents and b
        /// with 5 give "8 documents across 2 collections".
        /// </summary>
        private void RefreshManageView()
        {
            if (_repo == null) return;
            try
            {
                var collections = _repo.GetCollections().ToList();
                var info = collections.Select(c => new StoreCollectionInfo
                {
                    Name = c,
                    Count = _repo.Count(c)
                }).ToList();

                CollectionListView.ItemsSource = info;
                var totalDocs = info.Sum(i => i.Count);
                ManageSummaryLabel.Text = $"{totalDocs} documents across {collections.Count} collections";
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", $"Failed to refresh manage view: {ex.Message}");
            }
        }

        private void BrowseCollection_Click(object sender, RoutedEventArgs e)
        {
            // The collection name comes from the clicked button's Tag. A button without a string
            // Tag is ignored.
            if (sender is not Button btn || btn.Tag is not string collectionName) return;
            SegBrowse.IsChecked = true;
            // The dropdown entry is matched by its text. If none matches, the current selection is
            // left unchanged.
            for (int i = 0; i < CollectionFilter.Items.Count; i++)
            {
                if (CollectionFilter.Items[i] is ComboBoxItem cbi && cbi.Content?.ToString() == collectionName)
                {
                    CollectionFilter.SelectedIndex = i;
                    break;
                }
            }
            // Clears the search text so the collection opens as a plain list rather than with an
            // earlier filter applied.
            SearchBox.Text = "";
            RefreshDocuments();
        }

        private void ClearCollection_Click(object sender, RoutedEventArgs e)
        {
            if (_repo == null) return;
            if (sender is not Button btn || btn.Tag is not string collectionName) return;

            var result = MessageBox.Show($"Clear all documents in collection '{collectionName}'?", "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Clear returns the number of documents removed, and that number is logged.
                var deleted = _repo.Clear(collectionName);
                Logger?.Log("INFO", $"Cleared {deleted} documents from '{collectionName}'");
                RefreshManageView();
                // Both views are rebuilt so their counts and the dropdown reflect the cleared
                // collection.
                RefreshCollections();
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", $"Clear failed: {ex.Message}");
            }
        }

        private string? GetSelectedCollection()
        {
            // Reads the ComboBoxItem's Content text, which RefreshCollections sets to the
            // collection name.
            if (CollectionFilter.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString();
            return null;
        }

        /// <summary>
        /// Rebuilds the dropdown, keeping the previously selected collection if it still exists and
        /// otherwise selecting the first. Any error here is swallowed without logging.
        /// </summary>
        private void RefreshCollections()
        {
            if (_repo == null) return;
            try
            {
                var collections = _repo.GetCollections().ToList();
                if (collections.Count == 0)
                {
                    EmptyStateLabel.Text = "No data yet. Use g.store.put() in a script to save your first document.";
                    EmptyStateOverlay.Visibility = Visibility.Visible;
                }
                else
                {
                    EmptyStateOverlay.Visibility = Visibility.Collapsed;
                }

                // The selection is captured before Items.Clear, because clearing the items drops
                // it.
                var selectedCollection = GetSelectedCollection();
                CollectionFilter.Items.Clear();
                foreach (var col in collections)
                    CollectionFilter.Items.Add(new ComboBoxItem { Content = col });

                if (selectedCollection != null)
                {
                    for (int i = 0; i < CollectionFilter.Items.Count; i++)
                    {
                        if (CollectionFilter.Items[i] is ComboBoxItem cbi &&
                            cbi.Content?.ToString() == selectedCollection)
                        {
                            CollectionFilter.SelectedIndex = i;
                            // Returning here skips the fallback to index 0 below.
                            return;
                        }
                    }
                }
                // If the previously selected collection has disappeared, the first collection
                // becomes selected. An empty list leaves nothing selected.
                if (CollectionFilter.Items.Count > 0)
                    CollectionFilter.SelectedIndex = 0;
            }
            catch { }
        }

        private void UpdateDocCount(int count)
        {
            // The label is updated only once it exists.
            if (DocCountLabel != null)
                DocCountLabel.Text = $"{count} docs";
        }

        /// <summary>
        /// Only a leading "{" after whitespace counts as a query. For example, `  {"a":1}` goes to
        /// the parser, while `abc {` goes to text search.
        /// </summary>
        private static bool LooksLikeStoreQuery(string? query)
            => !string.IsNullOrWhiteSpace(query)
               && query.TrimStart().StartsWith("{", StringComparison.Ordinal);

        // --- Display classes ---

        private class StoreDocDisplay
        {
            /// <summary>
            /// Row object placed in DocsListView. The handlers read Doc and Key back from the
            /// selected item.
            /// </summary>
            public StoreDocument Doc { get; }
            public string Key => Doc.Key;
            /// <summary>
            /// List times show month, day and time without a year. The detail header uses the full
            /// round-trip form instead.
            /// </summary>
            public string CreatedText => Doc.CreatedAt.ToString("MM/dd HH:mm:ss");
            public string UpdatedText => Doc.UpdatedAt.ToString("MM/dd HH:mm:ss");
            public string DataPreview { get; }

            public StoreDocDisplay(StoreDocument doc)
            {
                Doc = doc;
                var json = StoreDocumentData.ToJson(doc.BsonData);
                // JSON longer than 100 characters is cut to 97 plus "...", so the preview is never
                // more than 100 characters. A 150-character document, for example, becomes 97
                // characters plus the three dots.
                DataPreview = json.Length > 100 ? json[..97] + "..." : json;
            }
        }

        private class StoreCollectionInfo
        {
            /// <summary>
            /// One row of the Manage list: a collection name and its document count as read from
            /// the repository.
            /// </summary>
            public string Name { get; set; } = "";
            public int Count { get; set; }
        }
    }
}
