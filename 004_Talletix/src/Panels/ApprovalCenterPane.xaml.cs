/*
 * Shows the pending MCP approval requests from an approval queue service and lets the user resolve
 * the active one. The constructor binds the list to an observable collection and subscribes to the
 * queue's change event. Each change queues a full rebuild on the UI thread, which replaces every
 * item with fresh snapshots and tries to keep the current selection. The selected item drives a
 * detail panel showing either the domain or the tool buttons. Buttons are enabled only for the
 * active request, and each click handler checks again that the selection is active before
 * resolving it through the queue.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Talletix.Services;

namespace Talletix.Panels;

public partial class ApprovalCenterPane : UserControl
{
    private readonly IMcpApprovalQueueService _approvalQueue;
    /// <summary>
    /// Bound as the list's ItemsSource, it is cleared and refilled on every refresh, so items are
    /// never updated in place.
    /// </summary>
    private readonly ObservableCollection<ApprovalRequestDisplayItem> _items = new();

    public ApprovalCenterPane(IMcpApprovalQueueService approvalQueue)
    {
        InitializeComponent();

        _approvalQueue = approvalQueue;
        ApprovalListView.ItemsSource = _items;
        // The initial refresh runs after subscribing, so any change raised from here on is picked
        // up by a queued refresh.
        _approvalQueue.PendingApprovalsChanged += ApprovalQueue_PendingApprovalsChanged;

        RefreshRequests();
    }

    private void ApprovalQueue_PendingApprovalsChanged(object? sender, EventArgs e)
    {
        // Whatever thread raises the event, BeginInvoke runs the rebuild on the dispatcher thread
        // without blocking the caller.
        _ = Dispatcher.BeginInvoke(RefreshRequests);
    }

    private void RefreshRequests()
    {
        // The Id is captured before Clear, because the rebuilt items are new objects and can only
        // be matched to the old selection by Id.
        var selectedId = (ApprovalListView.SelectedItem as ApprovalRequestDisplayItem)?.Id;
        var snapshots = _approvalQueue.GetPendingRequests();

        _items.Clear();
        foreach (var snapshot in snapshots)
            _items.Add(new ApprovalRequestDisplayItem(snapshot));

        CountLabel.Text = snapshots.Count == 0 ? "No pending requests" : $"{snapshots.Count} pending";

        var selected = selectedId.HasValue
            ? _items.FirstOrDefault(item => item.Id == selectedId.Value)
            : null;
        // The selection falls back in order: the same request if it is still pending, then the
        // active request, then the first item, then null when the list is empty. For example,
        // after the selected request is resolved and drops out of the snapshot, the active one is
        // selected.
        selected ??= _items.FirstOrDefault(item => item.IsActive) ?? _items.FirstOrDefault();
        ApprovalListView.SelectedItem = selected;
        // Called directly so the detail is refreshed even when assigning SelectedItem raises no
        // SelectionChanged, for example when it stays null.
        UpdateDetail(selected);
    }

    private void ApprovalListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDetail(ApprovalListView.SelectedItem as ApprovalRequestDisplayItem);
    }

    private void UpdateDetail(ApprovalRequestDisplayItem? item)
    {
        if (item is null)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            return;
        }

        DetailPanel.Visibility = Visibility.Visible;
        // The notice appears only for queued requests, which can be viewed but not resolved.
        InactiveNotice.Visibility = item.IsActive ? Visibility.Collapsed : Visibility.Visible;
        DetailHeader.Text = item.DetailHeader;
        DetailText.Text = item.DetailText;

        // Every kind other than Domain gets the tool buttons.
        var domain = item.Kind == McpApprovalRequestKind.Domain;
        DomainActions.Visibility = domain ? Visibility.Visible : Visibility.Collapsed;
        ToolActions.Visibility = domain ? Visibility.Collapsed : Visibility.Visible;

        // Only the active request can be acted on, so all seven buttons follow IsActive.
        DomainBlockButton.IsEnabled = item.IsActive;
        DomainAllowOnceButton.IsEnabled = item.IsActive;
        DomainAllowSessionButton.IsEnabled = item.IsActive;
        DomainWhitelistButton.IsEnabled = item.IsActive;
        ToolDenyButton.IsEnabled = item.IsActive;
        ToolApproveButton.IsEnabled = item.IsActive;
        ToolApproveSessionButton.IsEnabled = item.IsActive;
    }

    /// <summary>
    /// Returns null unless the selection is the active request, so a handler does nothing even if a
    /// button's enabled state lags behind the queue.
    /// </summary>
    private ApprovalRequestDisplayItem? GetActiveSelection()
    {
        var item = ApprovalListView.SelectedItem as ApprovalRequestDisplayItem;
        return item?.IsActive == true ? item : null;
    }

    /// <summary>
    /// Each domain handler sends its own DomainApprovalResult for the selected request's Id.
    /// </summary>
    private void DomainBlock_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveDomainApproval(item.Id, DomainApprovalResult.Block);
    }

    private void DomainAllowOnce_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveDomainApproval(item.Id, DomainApprovalResult.AllowOnce);
    }

    private void DomainAllowSession_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveDomainApproval(item.Id, DomainApprovalResult.AllowForSession);
    }

    private void DomainWhitelist_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveDomainApproval(item.Id, DomainApprovalResult.AddToWhitelist);
    }

    /// <summary>
    /// The tool handlers differ only in their flags: deny (false, false), approve once (true,
    /// false), approve for the session (true, true).
    /// </summary>
    private void ToolDeny_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveToolApproval(item.Id, approved: false, sessionTrust: false);
    }

    private void ToolApprove_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveToolApproval(item.Id, approved: true, sessionTrust: false);
    }

    private void ToolApproveSession_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveSelection() is { } item)
            _approvalQueue.ResolveToolApproval(item.Id, approved: true, sessionTrust: true);
    }

    /// <summary>
    /// Wraps one snapshot and computes every display string from it each time it is read.
    /// </summary>
    private sealed class ApprovalRequestDisplayItem
    {
        private readonly McpApprovalRequestSnapshot _snapshot;

        public ApprovalRequestDisplayItem(McpApprovalRequestSnapshot snapshot)
        {
            _snapshot = snapshot;
        }

        public Guid Id => _snapshot.Id;
        public McpApprovalRequestKind Kind => _snapshot.Kind;
        public bool IsActive => _snapshot.IsActive;
        public string PositionText => _snapshot.Position.ToString();
        public string StateText => IsActive ? "Active" : "Queued";
        public string KindText => Kind == McpApprovalRequestKind.Domain ? "Domain" : "Tool";
        public string ToolName => _snapshot.ToolName;
        /// <summary>
        /// For domain requests the target falls back from Domain to Url to an empty string.
        /// </summary>
        public string TargetText => Kind == McpApprovalRequestKind.Domain
            ? _snapshot.Domain ?? _snapshot.Url ?? ""
            : _snapshot.ToolName;
        /// <summary>
        /// The age is measured against the current UTC time on each read. A 95-second-old request
        /// shows "1m" and a 42-second-old one shows "42s". Math.Max turns a negative age, which
        /// happens when CreatedAt is in the future, into "0s".
        /// </summary>
        public string AgeText
        {
            get
            {
                var age = DateTimeOffset.UtcNow - _snapshot.CreatedAt;
                return age.TotalMinutes >= 1 ? $"{(int)age.TotalMinutes}m" : $"{Math.Max(0, (int)age.TotalSeconds)}s";
            }
        }
        public string DetailHeader => Kind == McpApprovalRequestKind.Domain
            ? $"Domain approval for {_snapshot.Domain}"
            : $"Tool approval for {_snapshot.ToolName}";
        public string DetailText => Kind == McpApprovalRequestKind.Domain
            ? $"Tool: {_snapshot.ToolName}{Environment.NewLine}Domain: {_snapshot.Domain}{Environment.NewLine}URL: {_snapshot.Url}"
            : FormatJson(_snapshot.ParametersJson);

        /// <summary>
        /// Blank input becomes "{}". Valid JSON is re-serialized with indentation, so {"a":1}
        /// becomes a multi-line block. Unparseable text comes back unchanged.
        /// </summary>
        private static string FormatJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return "{}";

            try
            {
                using var document = JsonDocument.Parse(json);
                return JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return json;
            }
        }
    }
}
