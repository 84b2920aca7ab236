/*
 * Shows a list of recorded tool calls that can be searched, filtered and exported, with newly
 * recorded calls added live. SetAuditService loads a first page from the repository and subscribes
 * to the service's recorded-call event. That event handler only queues entries under a lock. A 500
 * ms dispatcher timer drains the queue on the UI thread and puts the new rows on top. Changing the
 * search or the errors-only box runs a fresh repository query, while live entries are checked
 * locally against the same filters. Selecting a row fills the detail tabs, and export writes every
 * stored entry to CSV.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.Services;
using Microsoft.Win32;

namespace Talletix.Panels;

/// <summary>
/// Pane that displays MCP audit history with search, filter, and export capabilities.
/// </summary>
public partial class McpHistoryPane : UserControl
{
    private McpAuditService? _auditService;
    private McpAuditRepository? _repository;
    private AppSettingsRepository? _appSettings;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Entries waiting for the next timer tick; any access must hold _pendingLock.
    /// </summary>
    private readonly List<McpAuditEntry> _pendingEntries = [];
    private readonly object _pendingLock = new();
    /// <summary>
    /// Row numbers come from this counter, so after a load of n rows, live rows continue from n+1.
    /// </summary>
    private int _rowCounter;

    public Talletix.Services.IConsoleLogger? Logger { get; set; }

    public McpHistoryPane()
    {
        InitializeComponent();

        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _refreshTimer.Tick += RefreshTimer_Tick;
        // The timer runs from construction, but ticks find the queue empty until SetAuditService
        // subscribes to the event.
        _refreshTimer.Start();
    }

    public void SetAuditService(McpAuditService auditService, McpAuditRepository repository, AppSettingsRepository appSettings)
    {
        _auditService = auditService;
        _repository = repository;
        _appSettings = appSettings;
        _auditService.ToolCallRecorded += OnToolCallRecorded;
        RefreshList();
        UpdateRetentionLabel();
    }

    private void UpdateRetentionLabel()
    {
        // Zero or a negative value means no retention limit.
        var days = _appSettings?.Get("McpAuditRetentionDays", 0) ?? 0;
        RetentionLabel.Text = days > 0 ? $"Retention: {days} days" : "Retention: forever";
    }

    private void OnToolCallRecorded(McpAuditEntry entry)
    {
        lock (_pendingLock)
        {
            _pendingEntries.Add(entry);
        }
    }

    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        List<McpAuditEntry>? toAdd = null;
        lock (_pendingLock)
        {
            if (_pendingEntries.Count > 0)
            {
                // Copying and clearing inside the lock keeps it held only briefly, so the UI work
                // below runs without blocking the recording side.
                toAdd = new List<McpAuditEntry>(_pendingEntries);
                _pendingEntries.Clear();
            }
        }

        if (toAdd != null)
        {
            var errorsOnly = ErrorsOnlyCheckBox.IsChecked == true;
            var search = SearchBox.Text?.Trim();
            // The per-entry filter checks below run only when a filter is active; otherwise every
            // queued entry is added.
            var shouldShow = errorsOnly || !string.IsNullOrEmpty(search);

            // Remember the selected entry so adding new items doesn't clear selection.
            var selectedId = (AuditListView.SelectedItem as McpAuditDisplayItem)?.Entry.Id;

            // Before the first load, ItemsSource is null, so a new list is started.
            var items = (List<McpAuditDisplayItem>?)AuditListView.ItemsSource ?? new List<McpAuditDisplayItem>();
            var added = false;

            foreach (var entry in toAdd)
            {
                if (shouldShow)
                {
                    if (errorsOnly && !entry.IsError) continue;
                    if (!string.IsNullOrEmpty(search) && !MatchesSearch(entry, search)) continue;
                }

                _rowCounter++;
                // Inserting at index 0 puts the newest entry first. A batch A, B with the counter
                // at 5 gives B (row 7) above A (row 6) above the older rows.
                items.Insert(0, new McpAuditDisplayItem(entry, _rowCounter));
                added = true;
            }

            if (added)
            {
                // List<T> raises no change notifications, so the source is set to null and back to
                // make the ListView read the list again. This also clears the selection, which is
                // why it is restored by Id below.
                AuditListView.ItemsSource = null;
                AuditListView.ItemsSource = items;

                // Restore selection.
                if (selectedId != null)
                {
                    var item = items.FirstOrDefault(i => i.Entry.Id == selectedId);
                    if (item != null)
                        AuditListView.SelectedItem = item;
                }
            }

            // Runs even when every queued entry was filtered out.
            UpdateCountLabel();
        }
    }

    private void RefreshList()
    {
        if (_repository == null) return;

        var search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
        // Unchecked maps to null, which means no filter on error status rather than "non-errors
        // only".
        var errorsOnly = ErrorsOnlyCheckBox.IsChecked == true ? (bool?)true : null;

        var entries = _repository.Search(null, search, errorsOnly, null, null, null, 0, 1000);

        // A reload renumbers every row from 1 in the order the repository returns them.
        _rowCounter = 0;
        var items = new List<McpAuditDisplayItem>();
        foreach (var entry in entries)
        {
            _rowCounter++;
            items.Add(new McpAuditDisplayItem(entry, _rowCounter));
        }

        AuditListView.ItemsSource = items;
        UpdateCountLabel();
        UpdateRetentionLabel();
    }

    private void UpdateCountLabel()
    {
        var count = (AuditListView.ItemsSource as List<McpAuditDisplayItem>)?.Count ?? 0;
        // Gives "1 call" but "0 calls" and "2 calls".
        CountLabel.Text = $"{count} call{(count == 1 ? "" : "s")}";
    }

    private static bool MatchesSearch(McpAuditEntry entry, string search)
    {
        // Only ErrorMessage is checked for null; the other fields are read directly.
        return entry.ToolName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || entry.Parameters.Contains(search, StringComparison.OrdinalIgnoreCase)
            || entry.Result.Contains(search, StringComparison.OrdinalIgnoreCase)
            || (entry.ErrorMessage?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter requeries the repository, but the next timer tick already applies the current
        // box text to live entries.
        if (e.Key == Key.Enter)
        {
            RefreshList();
        }
    }

    private void ErrorsOnly_Changed(object sender, RoutedEventArgs e)
    {
        RefreshList();
    }

    private void AuditListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AuditListView.SelectedItem is McpAuditDisplayItem item)
        {
            // Parameters: show metadata context followed by params
            var paramsContent = "";
            // With both fields set, the tab starts with "Client: …", then "Connection: …", then a
            // "---" line before the parameters.
            if (!string.IsNullOrEmpty(item.Entry.ClientInfo))
                paramsContent += $"Client: {item.Entry.ClientInfo}\n";
            if (!string.IsNullOrEmpty(item.Entry.ConnectionId))
                paramsContent += $"Connection: {item.Entry.ConnectionId}\n";
            if (!string.IsNullOrEmpty(paramsContent))
                paramsContent += "---\n";

            ParametersDetailText.Text = paramsContent + FormatJson(item.Entry.Parameters);
            // Error results are shown raw, with no JSON formatting, and Result is used when there
            // is no error message.
            ResultDetailText.Text = item.Entry.IsError
                ? (item.Entry.ErrorMessage ?? item.Entry.Result)
                : FormatJson(item.Entry.Result);
            DetailTabControl.Visibility = Visibility.Visible;
        }
        else
        {
            DetailTabControl.Visibility = Visibility.Collapsed;
        }
    }

    private void ClearAudit_Click(object sender, RoutedEventArgs e)
    {
        // Clears the stored entries and the view together, and resets numbering so new live rows
        // start at 1.
        _repository?.Clear();
        _rowCounter = 0;
        AuditListView.ItemsSource = new List<McpAuditDisplayItem>();
        DetailTabControl.Visibility = Visibility.Collapsed;
        UpdateCountLabel();
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_repository == null) return;

        // Export ignores the current search and filter and writes all stored entries.
        var entries = _repository.Search(null, null, null, null, null, null, 0, int.MaxValue).ToList();
        if (entries.Count == 0)
        {
            MessageBox.Show("No audit entries to export.", "Export", MessageBoxButton.OK);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"mcp-audit-{DateTime.Now:yyyy-MM-dd}.csv",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog() == true)
        {
            using var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8);
            // The column order here must match the field order in the row written below.
            writer.WriteLine("Timestamp,Tool,Duration(ms),Status,SessionId,ConnectionId,ClientInfo,IsDenied,IsDomainBlocked,Error,Parameters,Result");

            foreach (var entry in entries)
            {
                // DOMAIN_BLOCKED takes precedence. DENIED is written only when IsError is also
                // set. Numeric and boolean fields are written without escaping.
                writer.WriteLine($"{CsvEscape(entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))},{CsvEscape(entry.ToolName)},{entry.DurationMs},{(entry.IsDomainBlocked ? "DOMAIN_BLOCKED" : (entry.IsError ? (entry.IsDenied ? "DENIED" : "ERROR") : "OK"))},{CsvEscape(entry.SessionId)},{CsvEscape(entry.ConnectionId ?? "")},{CsvEscape(entry.ClientInfo ?? "")},{entry.IsDenied},{entry.IsDomainBlocked},{CsvEscape(entry.ErrorMessage ?? "")},{CsvEscape(entry.Parameters)},{CsvEscape(entry.Result)}");
            }

            Logger?.Log("INFO", $"Exported {entries.Count} audit entries to {dialog.FileName}");
        }
    }

    private static string CsvEscape(string value)
    {
        // Quotes are added only when needed. For example, a,"b becomes "a,""b", with inner quotes
        // doubled.
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }

    private static string FormatJson(string json)
    {
        // Blank input gives an empty string, so an empty tab is not shown as invalid JSON.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Re-serializing the parsed document adds indentation. Any parse failure falls through
            // to the catch, which returns the text unchanged.
            return System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Display wrapper for audit entries in the ListView.
    /// </summary>
    internal class McpAuditDisplayItem
    {
        public McpAuditEntry Entry { get; }
        public int RowNumber { get; }
        public string TimeText { get; }
        public string ToolName { get; }
        public string DurationText { get; }
        public string StatusText { get; }
        public string SessionText { get; }

        public McpAuditDisplayItem(McpAuditEntry entry, int rowNumber)
        {
            Entry = entry;
            RowNumber = rowNumber;
            TimeText = entry.Timestamp.ToLocalTime().ToString("HH:mm:ss");
            ToolName = entry.ToolName;
            DurationText = $"{entry.DurationMs}ms";
            // Unlike the CSV export, DENIED here does not depend on IsError. DOMAIN_BLOCKED still
            // comes before DENIED, which comes before ERROR.
            StatusText = entry.IsDomainBlocked ? "DOMAIN_BLOCKED" : (entry.IsDenied ? "DENIED" : (entry.IsError ? "ERROR" : "OK"));
            // Shows the first 8 characters of the connection id, so "abcdef123456" becomes
            // "abcdef12". The session id is used only when there is no connection id.
            SessionText = entry.ConnectionId != null
                ? (entry.ConnectionId.Length > 8 ? entry.ConnectionId[..8] : entry.ConnectionId)
                : entry.SessionId;
        }
    }
}
