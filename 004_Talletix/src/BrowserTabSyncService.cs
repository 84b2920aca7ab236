using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AvalonDock.Layout;
using static System.Math;

namespace Talletix;

/// <summary>
/// Keeps browser tab views in sync with AvalonDock layout pane organization.
/// When tabs are added/removed, this service updates the AvalonDock layout accordingly.
/// </summary>
public class BrowserTabSyncService
{
    /// <summary>
    /// Both dictionaries are keyed by tab id; a tab missing from _layoutDocs has no document in any
    /// pane, so lookups return -1 or null.
    /// </summary>
    private readonly BrowserTabManager _tabManager;
    private System.Func<List<LayoutDocumentPane>>? _getDocumentPanes;

    // Visual indicator icons for MCP and script-created tabs (colored dots)
    private static readonly System.Windows.Media.ImageSource McpTabIcon = CreateDotIcon(
        System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)); // Green

    private static readonly System.Windows.Media.ImageSource ScriptTabIcon = CreateDotIcon(
        System.Windows.Media.Color.FromRgb(0xFF, 0x95, 0x00)); // Orange

    /// <summary>
    /// The ellipse is centred at (4,4) with radius 4, so the icon fills an 8x8 box. Freezing lets
    /// the shared static image be used from any thread.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateDotIcon(System.Windows.Media.Color color)
    {
        var drawing = new System.Windows.Media.DrawingImage(new System.Windows.Media.GeometryDrawing(
            new System.Windows.Media.SolidColorBrush(color), null,
            new System.Windows.Media.EllipseGeometry(new Point(4, 4), 4, 4)));
        drawing.Freeze();
        return drawing;
    }

    // Store LayoutDocuments per tab
    private readonly Dictionary<string, LayoutDocument> _layoutDocs = new();

    // Track which pane (by index) each tab is assigned to
    private readonly Dictionary<string, int> _tabPaneAssignments = new();

    public BrowserTabSyncService(BrowserTabManager tabManager)
    {
        _tabManager = tabManager;
    }

    /// <summary>
    /// Until this is called, GetDocumentPanes yields an empty list, so sync and tab creation do
    /// nothing. Calling it twice subscribes the handlers twice.
    /// </summary>
    public void Initialize(System.Func<List<LayoutDocumentPane>> getDocumentPanes)
    {
        _getDocumentPanes = getDocumentPanes;

        // Subscribe to tab manager events
        _tabManager.TabCreated += OnTabCreated;
        _tabManager.TabClosed += OnTabClosed;
        _tabManager.ActiveTabChanged += OnActiveTabChanged;
    }

    private List<LayoutDocumentPane> GetDocumentPanes()
    {
        // Without a provider this returns a fresh empty list, so callers only need a Count check.
        return _getDocumentPanes?.Invoke() ?? new List<LayoutDocumentPane>();
    }

    /// <summary>
    /// Restores pane assignments from session state.
    /// </summary>
    public void SetPaneAssignments(Dictionary<string, int> assignments)
    {
        // Replaces all assignments; ids for tabs that no longer exist stay until OnTabClosed
        // removes them.
        _tabPaneAssignments.Clear();
        foreach (var kvp in assignments)
        {
            _tabPaneAssignments[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Syncs all tabs to their assigned panes.
    /// Call this after layout is loaded/restored.
    /// </summary>
    public void SyncToLayout()
    {
        var panes = GetDocumentPanes();
        if (panes.Count == 0) return;

        // Clear existing layout documents from ALL panes
        _layoutDocs.Clear();
        foreach (var pane in panes)
        {
            // Only documents whose ContentId starts with "tab_" are removed, so other documents in
            // the panes are kept. A tab whose id lacks that prefix is not removed here, and a
            // second copy is added below.
            var existingDocs = pane.Children.OfType<LayoutDocument>()
                .Where(d => d.ContentId?.StartsWith("tab_") == true)
                .ToList();

            foreach (var doc in existingDocs)
            {
                pane.Children.Remove(doc);
            }
        }

        // Get all tabs and place in their assigned panes
        var tabs = _tabManager.GetAllTabs();

        foreach (var tab in tabs)
        {
            // The index is clamped to the panes that exist now, so an assignment saved with more
            // panes still lands in a valid one: saved 4 with 2 panes gives 1.
            var targetPaneIndex = GetPaneIndexForTab(tab.Id, panes.Count);
            var targetPane = panes[targetPaneIndex];

            var layoutDoc = CreateLayoutDocumentForTab(tab);
            _layoutDocs[tab.Id] = layoutDoc;
            targetPane.Children.Add(layoutDoc);
        }

        // Activate the active tab
        var activeTab = _tabManager.ActiveTabId;
        // Set after every document is added, so activation finds the document already in its pane.
        if (activeTab != null && _layoutDocs.TryGetValue(activeTab, out var activeDoc))
        {
            activeDoc.IsActive = true;
        }
    }

    /// <summary>
    /// Gets the pane index for a tab based on saved assignments.
    /// Falls back to first pane if no assignment exists.
    /// </summary>
    private int GetPaneIndexForTab(string tabId, int paneCount)
    {
        // With no panes the caller has nothing to index; 0 is only a placeholder.
        if (paneCount <= 0) return 0;

        if (_tabPaneAssignments.TryGetValue(tabId, out var assignedIndex))
        {
            return Clamp(assignedIndex, 0, paneCount - 1);
        }

        // Default to first pane
        return 0;
    }

    /// <summary>
    /// Gets the current pane index for a tab by checking where it actually lives.
    /// This is the source of truth - checks actual layout document location.
    /// Returns -1 if not found in any pane.
    /// </summary>
    public int GetCurrentPaneIndexForTab(string tabId)
    {
        if (!_layoutDocs.TryGetValue(tabId, out var layoutDoc))
            return -1;

        var panes = GetDocumentPanes();
        for (int i = 0; i < panes.Count; i++)
        {
            // Reads the live layout rather than _tabPaneAssignments, so a tab dragged to another
            // pane reports that pane.
            if (panes[i].Children.Contains(layoutDoc))
                return i;
        }

        return -1;
    }

    private LayoutDocument CreateLayoutDocumentForTab(BrowserTabInfo tab)
    {
        var layoutDoc = new LayoutDocument
        {
            Title = tab.DisplayTitle,
            ContentId = tab.Id,
            Content = _tabManager.GetSurfaceForTab(tab.Id),
            CanClose = true
        };

        // Set visual indicator icon for MCP/script-created tabs
        if (tab.Origin == TabOrigin.Mcp)
        {
            layoutDoc.IconSource = McpTabIcon;
            layoutDoc.ToolTip = "MCP-created tab";
        }
        else if (tab.Origin == TabOrigin.Script)
        {
            layoutDoc.IconSource = ScriptTabIcon;
            layoutDoc.ToolTip = "Script-created tab";
        }

        // Subscribe to title changes
        tab.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(BrowserTabInfo.DisplayTitle))
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    layoutDoc.Title = tab.DisplayTitle;
                });
            }
        };

        // Handle close
        layoutDoc.Closing += (s, e) =>
        {
            _tabManager.CloseTab(tab.Id);
            e.Cancel = true; // We'll handle removal via OnTabClosed
        };

        // Handle activation
        layoutDoc.IsActiveChanged += (s, e) =>
        {
            if (layoutDoc.IsActive)
            {
                _tabManager.SetActiveTab(tab.Id);
            }
        };

        return layoutDoc;
    }

    private void OnTabCreated(BrowserTabInfo tab)
    {
        var panes = GetDocumentPanes();
        if (panes.Count == 0) return;

        // New tabs go to first pane
        var targetPane = panes[0];

        // Stored before the dispatch, so a close arriving right after still finds the document.
        // New tabs always go to pane 0, whatever their saved assignment.
        var layoutDoc = CreateLayoutDocumentForTab(tab);
        _layoutDocs[tab.Id] = layoutDoc;

        // Add on UI thread
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            targetPane.Children.Add(layoutDoc);
            layoutDoc.IsActive = true;
        });
    }

    private void OnTabClosed(string tabId)
    {
        if (_layoutDocs.TryGetValue(tabId, out var doc))
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The parent is checked because the user may have moved the document into another
                // pane.
                if (doc.Parent is LayoutDocumentPane parentPane)
                {
                    parentPane.Children.Remove(doc);
                }
            });
            _layoutDocs.Remove(tabId);
        }
        // Cleared even when no document exists, so a reused id starts in pane 0.
        _tabPaneAssignments.Remove(tabId);
    }

    private void OnActiveTabChanged(string? tabId)
    {
        if (tabId != null && _layoutDocs.TryGetValue(tabId, out var doc))
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!doc.IsActive)
                {
                    doc.IsActive = true;
                }
            });
        }
    }

    /// <summary>
    /// Gets the LayoutDocument for a tab (for external manipulation like moving panes).
    /// </summary>
    public LayoutDocument? GetLayoutDocumentForTab(string tabId)
    {
        return _layoutDocs.TryGetValue(tabId, out var doc) ? doc : null;
    }
}
