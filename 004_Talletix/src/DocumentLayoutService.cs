/*
 * Rearranges the AvalonDock document area of a WPF window into single, row, column or grid
 * layouts, and moves, focuses and lists documents by pane. Initialize must run first: it supplies
 * the DockingManager whose layout tree is walked, a callback that yields the browser tabs, and an
 * optional callback told which document became active. Each layout change collects every
 * LayoutDocument in the tree, builds a new group of empty panes, spreads the documents over them
 * and swaps that group in where the old document area stood. Pane indexes used by the move, focus
 * and list methods are positions in a depth-first walk of the layout, which for grids built here
 * is row-major order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using AvalonDock.Layout;

namespace Talletix;

public class DocumentLayoutService : IDocumentLayoutService
{
    private DockingManager? _dockingManager;
    private Func<IEnumerable<BrowserTabInfo>>? _getDocuments;
    private Action<string>? _setActiveDocument;

    /// <summary>
    /// Every tree walk starts from this property, so any layout call made before Initialize fails
    /// here with InvalidOperationException.
    /// </summary>
    private DockingManager DockingManager =>
        _dockingManager ?? throw new InvalidOperationException("DocumentLayoutService has not been initialized");

    /// <summary>
    /// Yields no tabs, rather than failing, when Initialize has not supplied a callback.
    /// </summary>
    private IEnumerable<BrowserTabInfo> GetDocuments() => _getDocuments?.Invoke() ?? Enumerable.Empty<BrowserTabInfo>();

    /// <summary>
    /// Can be called again to point the service at another DockingManager; with no active-document
    /// callback, FocusPane still activates documents but notifies nobody.
    /// </summary>
    public void Initialize(
        DockingManager dockingManager,
        Func<IEnumerable<BrowserTabInfo>> getDocuments,
        Action<string>? setActiveDocument = null)
    {
        _dockingManager = dockingManager;
        _getDocuments = getDocuments;
        _setActiveDocument = setActiveDocument;
    }

    public void ApplySingleLayout()
    {
        // With no current Application the lambda is skipped and the layout is left as it was.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var rootPanel = GetOrCreateRootPanel();
            var allDocs = GetAllLayoutDocuments();

            // Create single pane and move all documents to it
            var newDocArea = new LayoutDocumentPaneGroup { Orientation = Orientation.Horizontal };
            // Wrapped in a horizontal group because ReplaceDocumentArea only accepts a pane group.
            var singlePane = new LayoutDocumentPane();

            // Each document is detached from its old pane before being added, so the old panes are
            // left empty when the new area replaces them.
            foreach (var doc in allDocs)
            {
                var parentPane = doc.Parent as LayoutDocumentPane;
                parentPane?.Children.Remove(doc);
                singlePane.Children.Add(doc);
            }

            newDocArea.Children.Add(singlePane);
            ReplaceDocumentArea(rootPanel, newDocArea);
        });
    }

    /// <summary>
    /// One row with paneCount columns, so panes sit side by side; paneCount 3 gives three panes
    /// from left to right.
    /// </summary>
    public void ApplyHorizontalLayout(int paneCount = 2)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyGridLayout(1, paneCount);
        });
    }

    /// <summary>
    /// paneCount rows in one column, so the panes are stacked top to bottom.
    /// </summary>
    public void ApplyVerticalLayout(int paneCount = 2)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyGridLayout(paneCount, 1);
        });
    }

    /// <summary>
    /// ApplyGridLayout does its own dispatching, so this needs no dispatcher wrapper of its own.
    /// </summary>
    public void ApplyQuadLayout()
    {
        ApplyGridLayout(2, 2);
    }

    public void ApplyGridLayout(int rows, int cols)
    {
        // Checked on the caller's thread before dispatching, so a zero or negative size throws
        // without touching the layout.
        if (rows <= 0 || cols <= 0)
            throw new ArgumentException("Rows and columns must be positive");

        Application.Current?.Dispatcher.Invoke(() =>
        {
            var rootPanel = GetOrCreateRootPanel();
            var allDocs = GetAllLayoutDocuments();

            // Create outer vertical container for rows
            var outerGroup = new LayoutDocumentPaneGroup { Orientation = Orientation.Vertical };
            // Panes are collected in row-major order, which fixes the order documents are dealt
            // into below.
            var panes = new List<LayoutDocumentPane>();

            // Create panes for grid
            for (int r = 0; r < rows; r++)
            {
                // With one column the rows need no inner group, so each pane sits directly in the
                // vertical group.
                if (cols == 1)
                {
                    // Single column - just add pane directly to outer group
                    var pane = new LayoutDocumentPane();
                    panes.Add(pane);
                    outerGroup.Children.Add(pane);
                }
                else
                {
                    // Multiple columns - create horizontal row, add to outer group
                    var rowGroup = new LayoutDocumentPaneGroup { Orientation = Orientation.Horizontal };
                    for (int c = 0; c < cols; c++)
                    {
                        var pane = new LayoutDocumentPane();
                        panes.Add(pane);
                        rowGroup.Children.Add(pane);
                    }
                    outerGroup.Children.Add(rowGroup);
                }
            }

            // Distribute documents evenly across panes
            int docIndex = 0;
            foreach (var doc in allDocs)
            {
                var parentPane = doc.Parent as LayoutDocumentPane;
                parentPane?.Children.Remove(doc);

                // Round-robin in collection order: 5 documents in a 2x2 grid put documents 0 and 4
                // in pane 0 and one each in panes 1 to 3; with fewer documents than panes the rest
                // stay empty.
                var targetPane = panes[docIndex % panes.Count];
                targetPane.Children.Add(doc);
                docIndex++;
            }

            ReplaceDocumentArea(rootPanel, outerGroup);
        });
    }

    /// <summary>
    /// An unknown docId or an index outside the depth-first pane list makes this a silent no-op.
    /// </summary>
    public void MoveDocumentToPane(string docId, int paneIndex)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var doc = FindLayoutDocument(docId);
            if (doc == null) return;

            var panes = GetAllDocumentPanes();
            if (paneIndex < 0 || paneIndex >= panes.Count) return;

            var targetPane = panes[paneIndex];
            var sourcePane = doc.Parent as LayoutDocumentPane;

            sourcePane?.Children.Remove(doc);
            // If the document's parent is not a LayoutDocumentPane, nothing is removed before the
            // add.
            targetPane.Children.Add(doc);
        });
    }

    public void FocusPane(int paneIndex)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var panes = GetAllDocumentPanes();
            if (paneIndex < 0 || paneIndex >= panes.Count) return;

            var pane = panes[paneIndex];
            // Only the first child is looked at, and only if it is a LayoutDocument; an empty pane
            // gets no focus change.
            var firstDoc = pane.Children.FirstOrDefault() as LayoutDocument;
            if (firstDoc != null)
            {
                firstDoc.IsActive = true;
                if (_setActiveDocument != null && firstDoc.ContentId != null)
                {
                    // Lets the owner sync its own active tab, keyed by ContentId.
                    _setActiveDocument(firstDoc.ContentId);
                }
            }
        });
    }

    /// <summary>
    /// Filled inside the dispatcher call and returned afterwards, so with no current Application
    /// the list comes back empty. Documents without a ContentId are left out of DocumentIds, but
    /// their pane is still listed.
    /// </summary>
    public List<PaneInfo> GetPanes()
    {
        var result = new List<PaneInfo>();

        Application.Current?.Dispatcher.Invoke(() =>
        {
            var panes = GetAllDocumentPanes();
            for (int i = 0; i < panes.Count; i++)
            {
                var paneInfo = new PaneInfo { Index = i };
                foreach (var child in panes[i].Children)
                {
                    if (child is LayoutDocument doc && doc.ContentId != null)
                    {
                        paneInfo.DocumentIds.Add(doc.ContentId);
                    }
                }
                result.Add(paneInfo);
            }
        });

        return result;
    }

    /// <summary>
    /// Deals the given documents round-robin over the existing panes without creating any; ids with
    /// no matching document are skipped and do not advance the pane counter.
    /// </summary>
    public void ArrangeDocuments(string[] docIds)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var panes = GetAllDocumentPanes();
            if (panes.Count == 0) return;

            int paneIndex = 0;
            foreach (var docId in docIds)
            {
                var doc = FindLayoutDocument(docId);
                if (doc != null)
                {
                    var targetPane = panes[paneIndex % panes.Count];
                    var sourcePane = doc.Parent as LayoutDocumentPane;
                    // A document already in its target pane, or whose parent is not a document
                    // pane, stays put but still uses its turn: ids a, b, c over 2 panes target
                    // panes 0, 1, 0.
                    if (sourcePane != null && sourcePane != targetPane)
                    {
                        sourcePane.Children.Remove(doc);
                        targetPane.Children.Add(doc);
                    }
                    paneIndex++;
                }
            }
        });
    }

    /// <summary>
    /// Tab URLs are matched case-insensitively, and the matching tab Ids go to ArrangeDocuments,
    /// where they are compared with LayoutDocument.ContentId.
    /// </summary>
    public void ArrangeByPattern(string urlPattern)
    {
        var matching = new List<string>();
        Regex? regex = null;
        // A pattern that does not compile as a regex falls back to a plain case-insensitive
        // substring test.
        try
        {
            regex = new Regex(urlPattern, RegexOptions.IgnoreCase);
        }
        catch
        {
            // Invalid regex, fall back to simple contains check
        }

        foreach (var doc in GetDocuments())
        {
            // A missing URL is tested as an empty string, and an empty pattern matches every tab
            // in either branch.
            bool matches = regex != null
                ? regex.IsMatch(doc.Url ?? "")
                : (doc.Url ?? "").Contains(urlPattern, StringComparison.OrdinalIgnoreCase);

            if (matches)
                matching.Add(doc.Id);
        }

        ArrangeDocuments(matching.ToArray());
    }

    /// <summary>
    /// Exactly one pane switches to the 2x2 grid, while zero or several panes collapse to a single
    /// pane; the result is always true.
    /// </summary>
    public bool ToggleSingleQuadLayout()
    {
        var panes = GetPanes();
        if (panes.Count == 1)
        {
            ApplyQuadLayout();
        }
        else
        {
            ApplySingleLayout();
        }
        return true;
    }

    /// <summary>
    /// Always reports true, whether or not the index named a pane.
    /// </summary>
    public bool FocusPaneAction(int index)
    {
        FocusPane(index);
        return true;
    }

    /// <summary>
    /// Creates an empty root panel when the layout has none, so the new document area always has a
    /// parent.
    /// </summary>
    private LayoutPanel GetOrCreateRootPanel()
    {
        var layout = DockingManager.Layout;
        if (layout.RootPanel == null)
        {
            layout.RootPanel = new LayoutPanel();
        }
        return layout.RootPanel;
    }

    private List<LayoutDocument> GetAllLayoutDocuments()
    {
        var docs = new List<LayoutDocument>();
        CollectLayoutDocuments(DockingManager.Layout, docs);
        return docs;
    }

    /// <summary>
    /// Depth-first: a document is recorded without looking inside it, and each container's children
    /// are copied with ToList before the walk descends.
    /// </summary>
    private void CollectLayoutDocuments(ILayoutElement element, List<LayoutDocument> docs)
    {
        if (element is LayoutDocument doc)
        {
            docs.Add(doc);
            return;
        }

        if (element is ILayoutContainer container)
        {
            foreach (var child in container.Children.ToList())
            {
                CollectLayoutDocuments(child, docs);
            }
        }
    }

    private List<LayoutDocumentPane> GetAllDocumentPanes()
    {
        var panes = new List<LayoutDocumentPane>();
        CollectDocumentPanes(DockingManager.Layout, panes);
        return panes;
    }

    /// <summary>
    /// Same walk as CollectLayoutDocuments, but it stops at panes, so the documents inside them are
    /// not visited.
    /// </summary>
    private void CollectDocumentPanes(ILayoutElement element, List<LayoutDocumentPane> panes)
    {
        if (element is LayoutDocumentPane pane)
        {
            panes.Add(pane);
            return;
        }

        if (element is ILayoutContainer container)
        {
            foreach (var child in container.Children.ToList())
            {
                CollectDocumentPanes(child, panes);
            }
        }
    }

    /// <summary>
    /// Returns the first document with that ContentId, or null; each call walks the whole layout
    /// again.
    /// </summary>
    private LayoutDocument? FindLayoutDocument(string docId)
    {
        return GetAllLayoutDocuments().FirstOrDefault(d => d.ContentId == docId);
    }

    /// <summary>
    /// The new area takes the index of the first root child that is a document pane or pane group,
    /// so it keeps its place among the root's other children, and only that one child is replaced.
    /// If there is no such child, the area is appended at the end.
    /// </summary>
    private void ReplaceDocumentArea(LayoutPanel rootPanel, LayoutDocumentPaneGroup newDocArea)
    {
        for (int i = 0; i < rootPanel.Children.Count; i++)
        {
            var child = rootPanel.Children[i];
            if (child is LayoutDocumentPaneGroup || IsDocumentPane(child))
            {
                rootPanel.Children.RemoveAt(i);
                rootPanel.Children.Insert(i, newDocArea);
                return;
            }
        }

        rootPanel.Children.Add(newDocArea);
    }

    private bool IsDocumentPane(ILayoutElement element)
    {
        if (element is LayoutDocumentPane) return true;
        if (element is LayoutDocumentPaneGroup) return true;
        return false;
    }
}
