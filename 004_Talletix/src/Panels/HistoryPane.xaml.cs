/*
 * Shows captured browser navigation history and network traffic in two switchable lists, backed by
 * a NetworkCaptureService supplied through SetService. Capture events from the service are only
 * buffered under a lock, and a half-second DispatcherTimer drains that buffer on the UI thread and
 * refreshes whichever list is visible. The network list is either re-queried with the current
 * filters or, when no filter is set, has the new rows pushed onto its top. Selecting a traffic row
 * shows its request and response as text. Navigating, opening tabs, sending to an HTTP client and
 * logging are left to delegates that the host assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels
{
    public partial class HistoryPane : UserControl
    {
        /// <summary>
        /// Stays null until SetService runs, and every refresh and action checks for that and does
        /// nothing until then.
        /// </summary>
        private NetworkCaptureService? _service;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// Last row number handed out in the network list; it restarts at zero on each full refresh
        /// or clear and then keeps climbing as live rows are added.
        /// </summary>
        private int _networkRowCounter;
        /// <summary>
        /// Buffers filled by the capture event handlers and drained by the timer, both guarded by
        /// _pendingLock so the service can raise events from any thread.
        /// </summary>
        private readonly List<NetworkTrafficEntry> _pendingTraffic = new();
        private readonly List<NavigationEntry> _pendingNav = new();
        private readonly object _pendingLock = new();

        public Func<string, Task>? NavigateToUrl { get; set; }
        public Func<string, Task>? OpenInNewTab { get; set; }
        public Action<NetworkTrafficEntry>? SendToHttpClient { get; set; }
        public IConsoleLogger? Logger { get; set; }

        public HistoryPane()
        {
            InitializeComponent();
            // Batches live updates so the UI redraws at most twice a second, however fast traffic
            // arrives; the timer starts at once, but ticks find nothing to do before a service is
            // set.
            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _refreshTimer.Tick += RefreshTimer_Tick;
            _refreshTimer.Start();
        }

        public void SetService(NetworkCaptureService service)
        {
            _service = service;
            // Only subscribes the buffering handlers; the lists themselves change on the next
            // timer tick.
            _service.TrafficCaptured += OnTrafficCaptured;
            _service.NavigationRecorded += OnNavigationRecorded;
            // Fills both lists with what the service already holds, so data recorded before the
            // pane existed appears straight away.
            RefreshNavigationList();
            RefreshNetworkList();
        }

        // --- Segment buttons ---

        private void Segment_Changed(object sender, RoutedEventArgs e)
        {
            // The checked event can fire while the XAML is still loading, before the named panels
            // are assigned.
            if (NavigationPanel == null || NetworkPanel == null) return;
            NavigationPanel.Visibility = SegNavigation.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
            NetworkPanel.Visibility = SegNetwork.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
            // Only the newly shown list is re-queried, because the timer skips lists that are
            // hidden.
            if (SegNavigation.IsChecked == true) RefreshNavigationList();
            else if (SegNetwork.IsChecked == true) RefreshNetworkList();
        }

        // --- Navigation tab ---

        private void NavSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) RefreshNavigationList();
        }

        private void NavSearch_Click(object sender, RoutedEventArgs e) => RefreshNavigationList();

        private void RefreshNavigationList()
        {
            if (_service == null) return;

            // A blank or whitespace box is passed as null, so all navigation entries are returned,
            // up to 500.
            var entries = _service.SearchNavigation(
                query: string.IsNullOrWhiteSpace(NavSearchBox.Text) ? null : NavSearchBox.Text,
                limit: 500).ToList();

            NavListView.ItemsSource = entries;
            NavEmptyHint.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NavListView.Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NavListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (NavListView.SelectedItem is NavigationEntry entry && NavigateToUrl != null)
            {
                // The returned task is discarded, so this handler does not wait for navigation and
                // does not observe its failure.
                _ = NavigateToUrl(entry.Url);
            }
        }

        private void NavCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (NavListView.SelectedItem is NavigationEntry entry)
            {
                Clipboard.SetText(entry.Url);
            }
        }

        private void NavOpenNewTab_Click(object sender, RoutedEventArgs e)
        {
            if (NavListView.SelectedItem is NavigationEntry entry && OpenInNewTab != null)
            {
                _ = OpenInNewTab(entry.Url);
            }
        }

        private void NavDeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            RefreshNavigationList();
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // The list is emptied by hand instead of being re-queried; when no service is set,
            // only the view is cleared.
            _service?.ClearNavigation();
            NavListView.ItemsSource = null;
            NavListView.Visibility = Visibility.Collapsed;
            NavEmptyHint.Visibility = Visibility.Visible;
        }

        // --- Network tab ---

        private void NetSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) RefreshNetworkList();
        }

        private void NetFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            RefreshNetworkList();
        }

        private void RefreshNetworkList()
        {
            if (_service == null) return;

            // GetSelectedComboText returns "All" when nothing is selected, which maps to no method
            // filter and, through GetStatusRange, to no status range.
            var method = GetSelectedComboText(MethodFilter);
            var statusRange = GetStatusRange(GetSelectedComboText(StatusFilter));
            var resourceType = GetSelectedComboText(ResourceTypeFilter);
            // NetSearchBox may not be assigned yet when a filter combo raises SelectionChanged
            // during loading, hence the null-conditional.
            var searchQuery = string.IsNullOrWhiteSpace(NetSearchBox?.Text) ? null : NetSearchBox.Text;

            // The method, status and text filters run inside the service with a cap of 1000 rows;
            // the resource type is applied afterwards.
            var entries = _service.SearchTraffic(
                query: searchQuery,
                method: method == "All" ? null : method,
                statusCodeMin: statusRange.min,
                statusCodeMax: statusRange.max,
                limit: 1000).ToList();

            if (resourceType != "All" && !string.IsNullOrEmpty(resourceType))
            {
                // Because this filter runs after the cap, fewer than 1000 rows can show even when
                // more matching entries exist in the service.
                entries = entries.Where(e => e.ResourceType == resourceType).ToList();
            }

            // Rows are numbered 1..n in the order the service returns them; a live update later
            // continues from n.
            _networkRowCounter = 0;
            var items = entries.Select(e => new NetworkTrafficDisplayItem(e, ++_networkRowCounter)).ToList();
            NetListView.ItemsSource = items;
            NetEmptyHint.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NetListView.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NetListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var displayItem = NetListView.SelectedItem as NetworkTrafficDisplayItem;
            if (displayItem != null)
            {
                // The wrapper only carries an Id, so the full entry is fetched from the service
                // again; if the service no longer has it, the detail tabs keep their previous
                // contents.
                var entry = _service?.GetById(displayItem.Id);
                if (entry != null)
                {
                    ShowRequestDetail(entry);
                    ShowResponseDetail(entry);
                    DetailTabControl.Visibility = Visibility.Visible;
                }
            }
            else
            {
                DetailTabControl.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowRequestDetail(NetworkTrafficEntry entry)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{entry.Method} {entry.Url}");
            sb.AppendLine();

            if (entry.RequestHeaders.Count > 0)
            {
                sb.AppendLine("--- Headers ---");
                foreach (var h in entry.RequestHeaders)
                    sb.AppendLine($"{h.Key}: {h.Value}");
            }

            // A null body and an empty body are both skipped, because the null-conditional
            // comparison is false for null.
            if (entry.RequestBody?.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Body ---");
                sb.AppendLine(FormatBody(entry.RequestBody!, entry.ContentType));
                if (entry.RequestBodyTruncated) sb.AppendLine("[truncated]");
            }

            RequestDetailText.Text = sb.ToString();
        }

        private void ShowResponseDetail(NetworkTrafficEntry entry)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"HTTP {entry.ResponseStatusCode} {entry.ResponseReasonPhrase}");
            sb.AppendLine();

            if (entry.ResponseHeaders.Count > 0)
            {
                sb.AppendLine("--- Headers ---");
                foreach (var h in entry.ResponseHeaders)
                    sb.AppendLine($"{h.Key}: {h.Value}");
            }

            if (entry.ResponseBody?.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Body ---");
                sb.AppendLine(FormatBody(entry.ResponseBody!, entry.ContentType));
                if (entry.ResponseBodyTruncated) sb.AppendLine("[truncated]");
            }

            ResponseDetailText.Text = sb.ToString();
        }

        private static string FormatBody(byte[] body, string? contentType)
        {
            // Matching is a case-sensitive substring test, so "application/json; charset=utf-8"
            // counts as text, while "image/png" falls through to the byte count line.
            if (contentType != null
                && (contentType.Contains("text")
                    || contentType.Contains("json")
                    || contentType.Contains("xml")
                    || contentType.Contains("html")
                    || contentType.Contains("javascript")
                    || contentType.Contains("css")))
            {
                // Text bodies are always decoded as UTF-8, whatever charset the content type
                // names.
                var text = Encoding.UTF8.GetString(body);
                // Try to pretty-print JSON
                if (contentType.Contains("json"))
                {
                    try
                    {
                        // Malformed or truncated JSON makes Parse throw; the catch then returns
                        // the undecoded text unchanged.
                        var doc = System.Text.Json.JsonDocument.Parse(text);
                        var formatted = System.Text.Json.JsonSerializer.Serialize(doc,
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        return formatted;
                    }
                    catch { /* fall through to raw text */ }
                }
                return text;
            }
            // For example, a 2048-byte image body becomes "[binary 2048 bytes]".
            return $"[binary {body.Length} bytes]";
        }

        private void ToggleCapture_Click(object sender, RoutedEventArgs e)
        {
            if (_service == null) return;
            // The button's label and checked state are set from the service after flipping, so
            // they follow what the service reports.
            _service.IsEnabled = !_service.IsEnabled;
            CaptureToggleButton.Content = _service.IsEnabled ? "Capture: ON" : "Capture: OFF";
            CaptureToggleButton.IsChecked = _service.IsEnabled;
        }

        private void SendToHttpClient_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is selected, when the service no longer has the entry,
            // or when the host has not assigned the delegate.
            if (NetListView.SelectedItem is not NetworkTrafficDisplayItem displayItem) return;
            var entry = _service?.GetById(displayItem.Id);
            if (entry == null) return;
            SendToHttpClient?.Invoke(entry);
        }

        private void NetCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (NetListView.SelectedItem is NetworkTrafficDisplayItem item)
            {
                var entry = _service?.GetById(item.Id);
                // An empty string is copied when the entry is gone or no service is set.
                Clipboard.SetText(entry?.Url ?? "");
            }
        }

        private void ClearTraffic_Click(object sender, RoutedEventArgs e)
        {
            _service?.ClearTraffic();
            NetListView.ItemsSource = null;
            DetailTabControl.Visibility = Visibility.Collapsed;
            // Resetting the counter means numbering restarts at 1 for rows captured after the
            // clear.
            _networkRowCounter = 0;
            NetListView.Visibility = Visibility.Collapsed;
            NetEmptyHint.Visibility = Visibility.Visible;
        }

        // --- Live update handlers ---

        private void OnTrafficCaptured(NetworkTrafficEntry entry)
        {
            lock (_pendingLock)
            {
                _pendingTraffic.Add(entry);
            }
        }

        private void OnNavigationRecorded(NavigationEntry entry)
        {
            lock (_pendingLock)
            {
                _pendingNav.Add(entry);
            }
        }

        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            List<NetworkTrafficEntry> newTraffic;
            List<NavigationEntry> newNav;

            lock (_pendingLock)
            {
                // Returning inside the lock leaves nothing to do on idle ticks; otherwise both
                // buffers are copied and cleared, so each event is handled by exactly one tick.
                if (_pendingTraffic.Count == 0 && _pendingNav.Count == 0) return;
                newTraffic = new List<NetworkTrafficEntry>(_pendingTraffic);
                newNav = new List<NavigationEntry>(_pendingNav);
                _pendingTraffic.Clear();
                _pendingNav.Clear();
            }

            // Refresh Navigation tab if active
            if (newNav.Count > 0 && SegNavigation.IsChecked == true)
            {
                RefreshNavigationList();
            }

            // Refresh Network tab if active — append new items to existing list
            if (newTraffic.Count > 0 && SegNetwork.IsChecked == true)
            {
                var resourceTypeFilter = GetSelectedComboText(ResourceTypeFilter);
                // Any active filter counts: a chosen method, a status range (its min is non-null),
                // a resource type other than "All", or non-blank search text.
                if (GetSelectedComboText(MethodFilter) != "All"
                    || GetStatusRange(GetSelectedComboText(StatusFilter)).min != null
                    || (resourceTypeFilter != "All" && !string.IsNullOrEmpty(resourceTypeFilter))
                    || !string.IsNullOrWhiteSpace(NetSearchBox?.Text))
                {
                    // With a filter active, the list is re-queried so new rows obey the filters.
                    var keepId = (NetListView.SelectedItem as NetworkTrafficDisplayItem)?.Id;
                    // A full refresh renumbers every row from 1 and replaces the items, so the
                    // selected row is found again by Id and reselected.
                    RefreshNetworkList();
                    if (keepId != null && NetListView.ItemsSource is List<NetworkTrafficDisplayItem> filtered)
                    {
                        var keep = filtered.FirstOrDefault(i => i.Id == keepId);
                        if (keep != null) NetListView.SelectedItem = keep;
                    }
                    return;
                }

                // Without filters, new rows are added to the current list instead of re-querying
                // it, which keeps the existing rows and their numbers.
                var existing = NetListView.ItemsSource as List<NetworkTrafficDisplayItem>
                               ?? new List<NetworkTrafficDisplayItem>();

                foreach (var entry in newTraffic)
                {
                    // Each new row goes to index 0 with the next number. With rows 1–3 shown and
                    // entries A then B arriving, A becomes 4 and B becomes 5, giving the order 5,
                    // 4, 3, 2, 1.
                    existing.Insert(0, new NetworkTrafficDisplayItem(entry, ++_networkRowCounter));
                }

                var selectedNetId = (NetListView.SelectedItem as NetworkTrafficDisplayItem)?.Id;
                // A List does not report changes and setting the same reference again would not
                // count as a change, so the source is cleared first to make the ListView re-read
                // the list.
                NetListView.ItemsSource = null;
                NetListView.ItemsSource = existing;

                if (selectedNetId != null)
                {
                    // Re-binding drops the selection, so the previously selected row is restored
                    // by Id, and the detail view stays on it.
                    var selected = existing.FirstOrDefault(i => i.Id == selectedNetId);
                    if (selected != null) NetListView.SelectedItem = selected;
                }

                NetListView.Visibility = Visibility.Visible;
                NetEmptyHint.Visibility = Visibility.Collapsed;
            }
        }

        // --- Helpers ---

        private static string? GetSelectedComboText(ComboBox? combo)
        {
            // An item whose Content is null also reads as "All", the same as having no selection.
            if (combo?.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? "All";
            return "All";
        }

        private static (int? min, int? max) GetStatusRange(string? status)
        {
            // For example, "4xx" gives (400, 499) and "All" or any other label gives (null, null),
            // which means no status filter.
            return status switch
            {
                "2xx" => (200, 299),
                "3xx" => (300, 399),
                "4xx" => (400, 499),
                "5xx" => (500, 599),
                _ => (null, null)
            };
        }
    }

    /// <summary>
    /// Wraps a captured entry with display-ready, read-only properties for list binding; everything
    /// except the row number is read from the wrapped entry each time it is asked for.
    /// </summary>
    public class NetworkTrafficDisplayItem
    {
        public NetworkTrafficDisplayItem(NetworkTrafficEntry entry, int rowNumber)
        {
            _entry = entry;
            RowNumber = rowNumber;
        }

        private readonly NetworkTrafficEntry _entry;
        public string Id => _entry.Id;
        public int RowNumber { get; }
        public string Method => _entry.Method;
        public int ResponseStatusCode => _entry.ResponseStatusCode;
        public string TrimmedUrl
        {
            get
            {
                var url = _entry.Url;
                // URLs longer than 80 characters are cut to 77 plus "...", so every shown value is
                // at most 80 characters.
                return url.Length > 80 ? url[..77] + "..." : url;
            }
        }
        /// <summary>
        /// Drops parameters, for example "text/html; charset=utf-8" becomes "text/html".
        /// </summary>
        public string? ContentType => _entry.ContentType?.Split(';')[0];
        public string SizeText => FormatSize(_entry.ContentLength);
        /// <summary>
        /// A duration of zero or less shows as blank, not "0ms".
        /// </summary>
        public string DurationText => _entry.DurationMs > 0 ? $"{_entry.DurationMs}ms" : "";
        public string TabName => _entry.TabName;

        private static string FormatSize(long bytes)
        {
            // Sizes of zero or less show blank; 500 gives "500 B", 1536 gives "1.5 KB" and 3145728
            // gives "3.0 MB".
            if (bytes <= 0) return "";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1048576.0:F1} MB";
        }
    }
}
