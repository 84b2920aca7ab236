/*
 * Mirrors the tab manager's browser tabs as WPF TabItems in a TabControl and sends the user's tab
 * selections back to the browser host. Tab manager events for creation, closing and activation,
 * plus title changes on each tab, are run through the dispatcher to add, remove, select or retitle
 * items. Those items are kept in a dictionary keyed by tab id. Initialize must run before tabs are
 * created, since EnsureTabItem throws without a TabControl. A flag keeps selection changes made by
 * this class from being forwarded as activation requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Talletix.Services;

namespace Talletix.Node;

public sealed class NodeBrowserVisualHost : IBrowserVisualHost
{
    private readonly IBrowserTabManager _tabs;
    private readonly IBrowserHost _browserHost;
    private readonly IBrowserSurfaceAccessor _surfaces;
    private readonly IDispatcher _dispatcher;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// Maps each tab id to its TabItem with exact, case-sensitive matching; a present key means the
    /// item is already in the control, which prevents duplicates.
    /// </summary>
    private readonly Dictionary<string, TabItem> _items = new(StringComparer.Ordinal);
    private TabControl? _tabControl;
    /// <summary>
    /// True only while this class changes the selection itself, so OnSelectionChanged skips calling
    /// ActivateTab for that change.
    /// </summary>
    private bool _suppressSelection;

    public NodeBrowserVisualHost(IBrowserTabManager tabs, IBrowserHost browserHost, IBrowserSurfaceAccessor surfaces, IDispatcher dispatcher, NodeActivityLogService activity)
    {
        _tabs = tabs;
        _browserHost = browserHost;
        _surfaces = surfaces;
        _dispatcher = dispatcher;
        _activity = activity;
        _tabs.TabCreated += OnTabCreated;
        _tabs.TabClosed += OnTabClosed;
        _tabs.ActiveTabChanged += OnActiveTabChanged;
    }

    public void Initialize(TabControl tabControl)
    {
        _tabControl = tabControl;
        tabControl.SelectionChanged += OnSelectionChanged;
        // Adds tabs that existed before the control was supplied and selects the active one.
        SyncToLayout();
    }

    public void SyncToLayout()
    {
        if (_tabControl is null) return;
        _dispatcher.Invoke(() =>
        {
            foreach (var tab in _tabs.GetAllTabs()) EnsureTabItem(tab);
            if (_tabs.ActiveTabId is { } activeId) SelectTab(activeId);
        });
    }

    public int GetCurrentPaneIndexForTab(string tabId)
    {
        if (_tabControl is null) return -1;
        // Gives -1 when uninitialized, when the id is unknown, or when IndexOf cannot find the
        // item.
        return _dispatcher.Invoke(() => _items.TryGetValue(tabId, out var item) ? ((ItemCollection)_tabControl.Items).IndexOf(item) : -1);
    }

    public void Activate(string tabId) => _browserHost.ActivateTab(tabId);

    private void OnTabCreated(BrowserTabInfo tab)
    {
        _dispatcher.Invoke(() =>
        {
            EnsureTabItem(tab);
            SelectTab(tab.Id);
        });
        _activity.Log($"Tab created: {tab.Name} ({tab.Id})");
    }

    private void OnTabClosed(string tabId)
    {
        if (_tabControl is null) return;
        _dispatcher.Invoke(() =>
        {
            // Unknown or already removed ids return here, so a repeated close event does nothing.
            if (!_items.Remove(tabId, out var item)) return;
            _suppressSelection = true;
            // Removing the selected item makes the control pick another selection; the flag hides
            // that change, and finally clears it even if removal throws.
            try { ((ItemCollection)_tabControl.Items).Remove(item); }
            finally { _suppressSelection = false; }
        });
        _activity.Log($"Tab closed: {tabId}");
    }

    private void OnActiveTabChanged(string? tabId)
    {
        if (tabId is null) return;
        _dispatcher.Invoke(() => SelectTab(tabId));
        _activity.Log($"Tab activated: {tabId}");
    }

    private TabItem EnsureTabItem(BrowserTabInfo tab)
    {
        if (_tabControl is null) throw new InvalidOperationException("Node browser visual host has not been initialized.");
        if (_items.TryGetValue(tab.Id, out var existing)) return existing;

        var item = new TabItem
        {
            Header = tab.DisplayTitle,
            Content = _surfaces.GetSurfaceForTab(tab.Id),
            Tag = tab.Id
        };
        tab.PropertyChanged += OnTabPropertyChanged;
        _items[tab.Id] = item;
        _tabControl.Items.Add(item);
        return item;
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only DisplayTitle changes affect the item, because it is the only tab value shown in the
        // header.
        if (sender is not BrowserTabInfo tab || e.PropertyName != nameof(BrowserTabInfo.DisplayTitle)) return;
        _dispatcher.Invoke(() =>
        {
            // The lookup tolerates a tab closed before this dispatched call runs.
            if (_items.TryGetValue(tab.Id, out var item)) item.Header = tab.DisplayTitle;
        });
    }

    private void SelectTab(string tabId)
    {
        if (_tabControl is null || !_items.TryGetValue(tabId, out var item)) return;
        _suppressSelection = true;
        _tabControl.SelectedItem = item;
        _suppressSelection = false;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Tag holds the tab id stored in EnsureTabItem; a cleared selection or an item without a
        // string Tag is ignored.
        if (_suppressSelection || _tabControl?.SelectedItem is not TabItem item || item.Tag is not string tabId) return;
        _browserHost.ActivateTab(tabId);
    }
}
