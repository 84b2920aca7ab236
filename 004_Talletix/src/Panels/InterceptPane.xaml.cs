/*
 * Shows network requests paused by a RequestInterceptionService and lets the user forward, drop,
 * mock, or forward and pause again at the response stage, and also manages the service's
 * interception rules. The service event handlers touch no controls; they only queue data into
 * lock-guarded buffers. A 500 ms DispatcherTimer drains those buffers on the UI thread and merges
 * removals, response-stage updates and new pauses into the list. Every action returns early until
 * SetService supplies a service. The selection is tracked by CDP request id so that it survives
 * each rebuild of the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using UserControl = System.Windows.Controls.UserControl;
using ListView = System.Windows.Controls.ListView;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Brush = System.Windows.Media.Brush;

namespace Talletix.Panels;

public partial class InterceptPane : UserControl
{
    public IConsoleLogger? Logger { get; set; }
    
    /// <summary>
    /// Request-stage pauses waiting to be added to the list; the timer tick moves them into the
    /// list and empties this buffer.
    /// </summary>
    private readonly List<PausedRequestDisplayItem> _pendingItems = new();
    private readonly object _pendingLock = new();
    /// <summary>
    /// Ids of requests the service has finished with; the next tick removes their rows.
    /// </summary>
    private readonly List<string> _completedCdpIds = new();
    private readonly object _completedLock = new();
    /// <summary>
    /// Ids sent with "forward + intercept response". While an id is here, its completion is
    /// ignored, so its row stays until the response-stage pause replaces it.
    /// </summary>
    private readonly HashSet<string> _awaitingResponseIds = new();

    private RequestInterceptionService? _service;
    private readonly DispatcherTimer _refreshTimer;
    private PausedRequestDisplayItem? _selectedItem;
    /// <summary>
    /// Response-stage pauses keyed by CDP id. A second pause for the same id before the next tick
    /// overwrites the first, so only the latest is applied.
    /// </summary>
    private readonly Dictionary<string, RequestInterceptionService.PendingInterceptRequest> _pendingResponseUpdates = new();
    private readonly object _pendingResponseLock = new();

    public InterceptPane()
    {
        InitializeComponent();

        // Queued changes reach the list up to about half a second after the service raises them.
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _refreshTimer.Tick += RefreshTimer_Tick;
        _refreshTimer.Start();
    }

    /// <summary>
    /// Subscribes to the service's events and brings the toggle button and rules list in line with
    /// the service's current state.
    /// </summary>
    public void SetService(RequestInterceptionService service)
    {
        _service = service;
        _service.RequestPausedForUi += OnRequestPausedForUi;
        _service.UiRequestCompleted += OnUiRequestCompleted;
        UpdateToggleButton();
        RefreshRulesList();
    }

    private void OnRequestPausedForUi(RequestInterceptionService.PendingInterceptRequest pending)
    {
        // A response-stage pause goes into the update map so the tick can swap it into the
        // existing row. Clearing the awaiting flag lets a later completion for this id remove the
        // row normally.
        if (pending.IsResponseStage)
        {
            lock (_pendingResponseLock)
            {
                _pendingResponseUpdates[pending.CdpRequestId] = pending;
            }
            _awaitingResponseIds.Remove(pending.CdpRequestId);
        }
        else
        {
            lock (_pendingLock)
            {
                _pendingItems.Add(new PausedRequestDisplayItem(pending));
            }
        }
    }

    /// <summary>
    /// Queues a finished request id so the next tick can remove its row.
    /// </summary>
    private void OnUiRequestCompleted(string cdpRequestId)
    {
        // If this forward triggered a response pause, don't remove from list —
        // the response-stage pause will convert the entry in-place via _pendingResponseUpdates.
        if (_awaitingResponseIds.Contains(cdpRequestId))
            return;

        lock (_completedLock)
        {
            _completedCdpIds.Add(cdpRequestId);
        }
    }

    /// <summary>
    /// Each buffer is copied and cleared under its own lock, so the locks are held only briefly.
    /// Removals are applied before response updates, which come before new items. If an id
    /// completes and gets a response pause in the same tick, its row is removed and then reinserted
    /// at the top.
    /// </summary>
    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        List<PausedRequestDisplayItem>? newItems = null;
        lock (_pendingLock)
        {
            if (_pendingItems.Count > 0)
            {
                newItems = new List<PausedRequestDisplayItem>(_pendingItems);
                _pendingItems.Clear();
            }
        }

        List<string>? completedBatch = null;
        lock (_completedLock)
        {
            if (_completedCdpIds.Count > 0)
            {
                completedBatch = new List<string>(_completedCdpIds);
                _completedCdpIds.Clear();
            }
        }

        Dictionary<string, RequestInterceptionService.PendingInterceptRequest>? responseUpdates = null;
        lock (_pendingResponseLock)
        {
            if (_pendingResponseUpdates.Count > 0)
            {
                responseUpdates = new Dictionary<string, RequestInterceptionService.PendingInterceptRequest>(_pendingResponseUpdates);
                _pendingResponseUpdates.Clear();
            }
        }

        var changed = false;
        // ItemsSource holds the same List instance across ticks, so rows are edited in place. On
        // the first tick it is null and a new list is started.
        var currentItems = RequestListView.ItemsSource as List<PausedRequestDisplayItem>
                           ?? new List<PausedRequestDisplayItem>();

        if (completedBatch != null)
        {
            currentItems.RemoveAll(i => completedBatch.Contains(i.CdpRequestId));
            changed = true;
        }

        if (responseUpdates != null)
        {
            foreach (var (cdpId, pending) in responseUpdates)
            {
                // An existing row is replaced at the same position so it keeps its place. If no
                // row is found, for example because it was already removed, the update is inserted
                // at the top.
                var idx = currentItems.FindIndex(i => i.CdpRequestId == cdpId);
                if (idx >= 0)
                    currentItems[idx] = new PausedRequestDisplayItem(pending);
                else
                    currentItems.Insert(0, new PausedRequestDisplayItem(pending));
            }
            changed = true;
        }

        if (newItems != null)
        {
            // Inserting each item at index 0 puts the newest on top; if A then B were queued, B
            // ends up above A.
            foreach (var item in newItems)
                currentItems.Insert(0, item);
            changed = true;
        }

        if (changed)
        {
            // The id is captured first because clearing ItemsSource drops the selection, which
            // fires SelectionChanged and sets _selectedItem to null.
            var selectedCdpId = _selectedItem?.CdpRequestId;
            // Assigning null first makes the ListView re-read the list. Reassigning the same
            // instance alone would not refresh it, since a plain List raises no change
            // notifications.
            RequestListView.ItemsSource = null;
            RequestListView.ItemsSource = currentItems;
            UpdatePausedCount();

            // The selected request has just finished, so its details are hidden and no reselect is
            // attempted.
            if (selectedCdpId != null && completedBatch?.Contains(selectedCdpId) == true)
            {
                DetailPanel.Visibility = Visibility.Collapsed;
                return;
            }

            if (selectedCdpId != null)
            {
                // The match is by id, not by reference, because response updates replace the item
                // object. Reselecting fires SelectionChanged again, which redraws the details for
                // the current stage.
                var reselect = currentItems.FirstOrDefault(i => i.CdpRequestId == selectedCdpId);
                if (reselect != null)
                    RequestListView.SelectedItem = reselect;
            }
        }
    }

    private void UpdatePausedCount()
    {
        var count = (RequestListView.ItemsSource as List<PausedRequestDisplayItem>)?.Count ?? 0;
        // With nothing paused the label is blanked rather than showing "0 paused".
        PausedCountLabel.Text = count > 0 ? $"{count} paused" : "";
    }

    private void ToggleIntercept_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;

        if (_service.IsEnabled)
            _service.Disable();
        else
            _service.Enable();

        UpdateToggleButton();
    }

    private void UpdateToggleButton()
    {
        if (_service == null) return;

        if (_service.IsEnabled)
        {
            ToggleInterceptButton.Content = "Intercepting";
            ToggleInterceptButton.Background = (Brush)FindResource("AccentRed");
            ToggleInterceptButton.Foreground = (Brush)FindResource("TextOnAccent");
        }
        else
        {
            ToggleInterceptButton.Content = "Enable Intercept";
            // ClearValue lets the button fall back to its style's colours instead of fixed ones.
            ToggleInterceptButton.ClearValue(BackgroundProperty);
            ToggleInterceptButton.ClearValue(ForegroundProperty);
        }
    }

    private void RequestListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RequestListView.SelectedItem is PausedRequestDisplayItem item)
        {
            _selectedItem = item;

            // A response-stage item shows its status code, response headers and response body.
            // ResponseHeaders may be null, but request-stage Headers are enumerated without a null
            // check.
            if (item.Pending.IsResponseStage)
            {
                DetailHeaderText.Text = $"← {item.Pending.ResponseStatusCode} | {item.Pending.Method} {item.Pending.Url}" +
                    $"  [{item.Pending.ResourceType ?? "Unknown"}]";

                var headerSb = new System.Text.StringBuilder();
                if (item.Pending.ResponseHeaders != null)
                    foreach (var (key, value) in item.Pending.ResponseHeaders)
                        headerSb.AppendLine($"{key}: {value}");
                HeadersText.Text = headerSb.ToString();
                BodyText.Text = FormatBody(item.Pending.ResponseBody);
            }
            else
            {
                DetailHeaderText.Text = $"{item.Pending.Method} {item.Pending.Url}" +
                    $"  [{item.Pending.ResourceType ?? "Unknown"}]";

                var headerSb = new System.Text.StringBuilder();
                foreach (var (key, value) in item.Pending.Headers)
                    headerSb.AppendLine($"{key}: {value}");
                HeadersText.Text = headerSb.ToString();
                BodyText.Text = FormatBody(item.Pending.PostData);
            }

            // Forwarding with response interception only applies to request-stage items, so the
            // button is hidden for responses.
            ForwardWithResponseButton.Visibility = item.Pending.IsResponseStage
                ? Visibility.Collapsed : Visibility.Visible;
            DetailPanel.Visibility = Visibility.Visible;
            MockPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            _selectedItem = null;
            DetailPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Pretty-prints the body when it parses as JSON and otherwise returns it unchanged. For
    /// example, {"a":1} comes back indented over several lines, while plain "hello" fails to parse
    /// and is returned as is. A null or empty body gives "".
    /// </summary>
    private static string FormatBody(string? body)
    {
        if (string.IsNullOrEmpty(body)) return "";

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch
        {
            return body;
        }
    }

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _selectedItem == null) return;
        _service.SignalUiContinue(_selectedItem.CdpRequestId);
        Logger?.Log("INFO", $"Forwarded: {_selectedItem.Pending.Method} {TruncateUrl(_selectedItem.Pending.Url)}");
        ClearSelection();
    }

    /// <summary>
    /// The id goes into the awaiting set before the service is signalled, so a completion for it
    /// after that point is ignored. The selection is kept, so when the response pause replaces the
    /// row, the tick reselects it by id.
    /// </summary>
    private void ForwardWithResponse_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _selectedItem == null) return;
        if (_selectedItem.Pending.IsResponseStage) return; // already at response stage

        _awaitingResponseIds.Add(_selectedItem.CdpRequestId);
        _service.MarkForResponseIntercept(_selectedItem.CdpRequestId);
        _service.SignalUiContinue(_selectedItem.CdpRequestId);
        Logger?.Log("INFO", $"Forward + intercept response: {_selectedItem.Pending.Method} {TruncateUrl(_selectedItem.Pending.Url)}");
    }

    private void Drop_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _selectedItem == null) return;
        _service.SignalUiAbort(_selectedItem.CdpRequestId);
        Logger?.Log("INFO", $"Dropped: {_selectedItem.Pending.Method} {TruncateUrl(_selectedItem.Pending.Url)}");
        ClearSelection();
    }

    private void MockToggle_Click(object sender, RoutedEventArgs e)
    {
        MockPanel.Visibility = MockPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void SendMock_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _selectedItem == null) return;

        // An empty or non-numeric status falls back to 200; "404" gives 404 and "abc" gives 200.
        // Parsed values are not range-checked.
        var statusCode = int.TryParse(MockStatusText.Text, out var sc) ? sc : 200;
        var body = string.IsNullOrEmpty(MockBodyText.Text) ? null : MockBodyText.Text;

        Dictionary<string, string>? headers = null;
        // Headers are sent only with a body. The Content-Type is chosen by whether the body parses
        // as JSON; without a body, headers stays null.
        if (body != null)
        {
            headers = new Dictionary<string, string>();
            try
            {
                System.Text.Json.JsonDocument.Parse(body);
                headers["Content-Type"] = "application/json";
            }
            catch
            {
                headers["Content-Type"] = "text/plain";
            }
        }

        _service.SignalUiRespond(_selectedItem.CdpRequestId, statusCode, headers, body);
        Logger?.Log("INFO", $"Mocked ({statusCode}): {_selectedItem.Pending.Method} {TruncateUrl(_selectedItem.Pending.Url)}");

        MockPanel.Visibility = Visibility.Collapsed;
        ClearSelection();
    }

    private void ForwardAll_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;

        var items = RequestListView.ItemsSource as List<PausedRequestDisplayItem>;
        if (items == null || items.Count == 0) return;

        // ToList takes a snapshot to signal from. Rows leave the list only on a later tick, once
        // completions arrive.
        foreach (var item in items.ToList())
            _service.SignalUiContinue(item.CdpRequestId);

        Logger?.Log("INFO", $"Forwarded all {items.Count} paused requests");
        ClearSelection();
    }

    private void DropAll_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;

        var items = RequestListView.ItemsSource as List<PausedRequestDisplayItem>;
        if (items == null || items.Count == 0) return;

        foreach (var item in items.ToList())
            _service.SignalUiAbort(item.CdpRequestId);

        Logger?.Log("INFO", $"Dropped all {items.Count} paused requests");
        ClearSelection();
    }

    private void ClearSelection()
    {
        _selectedItem = null;
        RequestListView.SelectedItem = null;
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// F forwards and D drops the selected request. Both are skipped when a TextBox has focus so
    /// typing in the mock or rule fields is not captured. The click handlers are called with null
    /// arguments, which they never read.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_selectedItem != null)
        {
            if (e.Key == Key.F && !IsTextBoxFocused())
            {
                Forward_Click(null!, null!);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.D && !IsTextBoxFocused())
            {
                Drop_Click(null!, null!);
                e.Handled = true;
                return;
            }
        }

        base.OnPreviewKeyDown(e);
    }

    private static bool IsTextBoxFocused()
    {
        return System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox;
    }

    private void RefreshRulesList()
    {
        if (_service == null) return;

        var rules = _service.GetRules()
            .Select(r => new RuleDisplayItem(r))
            .ToList();

        RulesListView.ItemsSource = rules;
        // Pluralises the count, giving "1 rule" but "0 rules" and "3 rules".
        RulesCountLabel.Text = $"{rules.Count} rule{(rules.Count == 1 ? "" : "s")}";
    }

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        RulePatternText.Text = "*";
        RuleMethodText.Text = "";
        RuleActionCombo.SelectedIndex = 0;
        AddRulePanel.Visibility = Visibility.Visible;
    }

    private void SaveRule_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;

        // A blank pattern becomes "*". A blank method becomes null, which RuleDisplayItem shows as
        // "*", and other input is trimmed and upper-cased, so " post" becomes "POST".
        var pattern = RulePatternText.Text.Trim();
        if (string.IsNullOrEmpty(pattern)) pattern = "*";

        var method = string.IsNullOrWhiteSpace(RuleMethodText.Text)
            ? null
            : RuleMethodText.Text.Trim().ToUpperInvariant();

        // The action is taken from the combo item's text. No selection or any unlisted text maps
        // to Pause.
        var actionStr = (RuleActionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Pause";
        var action = actionStr switch
        {
            "Continue" => InterceptionAction.Continue,
            "Block" => InterceptionAction.Block,
            "Mock" => InterceptionAction.Mock,
            _ => InterceptionAction.Pause
        };

        var rule = new InterceptionRule
        {
            UrlPattern = pattern,
            Method = method,
            Action = action
        };

        _service.AddRule(rule);
        AddRulePanel.Visibility = Visibility.Collapsed;
        RefreshRulesList();

        Logger?.Log("INFO", $"Added intercept rule: {pattern} [{action}]");
    }

    private void CancelRule_Click(object sender, RoutedEventArgs e)
    {
        AddRulePanel.Visibility = Visibility.Collapsed;
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;

        if (RulesListView.SelectedItem is RuleDisplayItem item)
        {
            _service.RemoveRule(item.Rule.Id);
            RefreshRulesList();
        }
    }

    private void ClearRules_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null) return;
        _service.ClearRules();
        RefreshRulesList();
    }

    private static string TruncateUrl(string url)
    {
        // URLs longer than 80 characters keep their first 77 plus "...", so a 120-character URL is
        // logged as exactly 80 characters.
        return url.Length > 80 ? url[..77] + "..." : url;
    }

    /// <summary>
    /// A list row built once from a pending request. Its texts are fixed at construction, so a
    /// change of stage needs a new instance, which is why the tick replaces rows rather than
    /// editing them.
    /// </summary>
    internal class PausedRequestDisplayItem
    {
        public RequestInterceptionService.PendingInterceptRequest Pending { get; }
        public string CdpRequestId { get; }
        public string MethodText { get; }
        public string UrlText { get; }
        public string TypeText { get; }
        public string TimeText { get; }

        public PausedRequestDisplayItem(RequestInterceptionService.PendingInterceptRequest pending)
        {
            Pending = pending;
            CdpRequestId = pending.CdpRequestId;
            // Response-stage rows show an arrow and the status code in place of the HTTP method.
            MethodText = pending.IsResponseStage
                ? $"← {pending.ResponseStatusCode}"
                : pending.Method;
            // URLs over 100 characters are cut to 97 plus "...", giving 100 characters.
            UrlText = pending.Url.Length > 100
                ? pending.Url[..97] + "..."
                : pending.Url;
            TypeText = pending.ResourceType ?? "";
            // The pause time is converted to local time and shown to the second.
            TimeText = pending.PausedAt.ToLocalTime().ToString("HH:mm:ss");
        }
    }

    internal class RuleDisplayItem
    {
        public InterceptionRule Rule { get; }
        public string UrlPattern { get; }
        public string MethodText { get; }
        public string ActionText { get; }

        public RuleDisplayItem(InterceptionRule rule)
        {
            Rule = rule;
            UrlPattern = rule.UrlPattern;
            // A null method means the rule has no method filter and is shown as "*".
            MethodText = rule.Method ?? "*";
            ActionText = rule.Action.ToString();
        }
    }
}
