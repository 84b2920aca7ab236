// Stand-in for AvalonDock: the DockingManager shows its LayoutRoot as nested grids with splitters,
// each pane as a tab control, and floating windows as owned windows. It rebuilds the view when the
// layout changes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Layout;
using AvalonDock.Themes;

namespace AvalonDock;

public class DocumentClosingEventArgs(LayoutDocument document) : System.ComponentModel.CancelEventArgs
{
    public LayoutDocument Document { get; } = document;
}

public class DocumentClosedEventArgs(LayoutDocument document) : EventArgs
{
    public LayoutDocument Document { get; } = document;
}

public class AnchorableClosingEventArgs(LayoutAnchorable anchorable) : System.ComponentModel.CancelEventArgs
{
    public LayoutAnchorable Anchorable { get; } = anchorable;
}

[ContentProperty(nameof(Layout))]
public class DockingManager : ContentControl
{
    LayoutRoot? _layout;
    object? _activeContent;
    Theme? _theme;
    bool _rebuildPending;
    readonly List<ContentControl> _hosts = [];
    readonly List<Window> _floating = [];

    public DockingManager() => Layout = new LayoutRoot();

    public LayoutRoot? Layout
    {
        get => _layout;
        set
        {
            if (_layout != null) { _layout.Updated -= OnLayoutUpdated; _layout.Manager = null; }
            _layout = value;
            if (_layout != null) { _layout.Manager = this; _layout.Updated += OnLayoutUpdated; }
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            Rebuild();
        }
    }

    /// <summary>
    /// In this stub the theme only sets Background and Foreground on the control, whereas
    /// AvalonDock applies the theme's resource dictionary to style all of its parts.
    /// </summary>
    public Theme? Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            if (value != null) { Background = value.Background; Foreground = value.Foreground; }
        }
    }

    public object? ActiveContent
    {
        get => _activeContent;
        set
        {
            if (Equals(_activeContent, value)) return;
            var previous = _activeContent;
            _activeContent = value;
            if (previous is LayoutContent old) old.IsActive = false;
            if (value is LayoutContent content) content.IsActive = true;
            ActiveContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Shown when a document's tab header is right-clicked.</summary>
    public ContextMenu? DocumentContextMenu { get; set; }

    public event EventHandler? LayoutChanged;
    public event EventHandler? ActiveContentChanged;
    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
    public event EventHandler<AnchorableClosingEventArgs>? AnchorableClosing;

    /// <summary>Called by LayoutContent.Close after the content left the layout.</summary>
    internal void OnContentClosed(LayoutContent content)
    {
        if (content is LayoutDocument doc) DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(doc));
        if (Equals(ActiveContent, content)) ActiveContent = null;
    }

    /// <summary>The close button of a tab: asks the handlers first, then closes or hides.</summary>
    void CloseFromView(LayoutContent content)
    {
        if (content is LayoutDocument doc)
        {
            var args = new DocumentClosingEventArgs(doc);
            DocumentClosing?.Invoke(this, args);
            if (!args.Cancel) doc.Close();
        }
        else if (content is LayoutAnchorable anchorable)
        {
            var args = new AnchorableClosingEventArgs(anchorable);
            AnchorableClosing?.Invoke(this, args);
            if (!args.Cancel) anchorable.Close();
        }
    }

    void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (_rebuildPending) return;
        _rebuildPending = true;
        Dispatcher.BeginInvoke(new Action(Rebuild));
    }

    /// <summary>
    /// In this stub, Rebuild draws only the root panel and the floating windows and shows nothing
    /// from LeftSide, RightSide, TopSide or BottomSide, whereas AvalonDock shows auto-hidden
    /// anchorables as tabs along the edges of the window.
    /// </summary>
    void Rebuild()
    {
        _rebuildPending = false;
        // A content element may sit in one visual parent only: let go of the old hosts first.
        foreach (var host in _hosts) host.Content = null;
        _hosts.Clear();
        foreach (var w in _floating) w.Close();
        _floating.Clear();
        base.Content = _layout?.RootPanel is { } panel ? Build(panel) : null;
        if (_layout == null) return;
        foreach (var fw in _layout.FloatingWindows)
        {
            var root = fw.Children.FirstOrDefault();
            if (root == null) continue;
            // Floating windows are plain owned windows here. They take their size from
            // FloatingWidth and FloatingHeight but ignore FloatingLeft and FloatingTop, and they
            // cannot be dragged back into the dock. AvalonDock places them at the stored position
            // and lets them dock again.
            var window = new Window
            {
                Owner = Window.GetWindow(this), Content = Build(root), ShowInTaskbar = false,
                Width = root is LayoutPositionableGroup<ILayoutAnchorablePane> g && g.FloatingWidth > 0 ? g.FloatingWidth : 400,
                Height = root is LayoutPositionableGroup<ILayoutAnchorablePane> h && h.FloatingHeight > 0 ? h.FloatingHeight : 300,
            };
            _floating.Add(window);
            if (IsLoaded) window.Show();
        }
    }

    UIElement? Build(ILayoutElement element)
    {
        switch (element)
        {
            case LayoutDocumentPane dp: return BuildPane(dp, dp.Children, i => dp.SelectedContentIndex = i, dp.SelectedContentIndex);
            case LayoutAnchorablePane ap:
                return ap.Children.Count == 0 ? null : BuildPane(ap, ap.Children, i => ap.SelectedContentIndex = i, ap.SelectedContentIndex);
            case ILayoutContainer group and ILayoutOrientableGroup orientable:
                return BuildGroup(group, orientable.Orientation);
            default: return null;
        }
    }

    Grid BuildGroup(ILayoutContainer group, Orientation orientation)
    {
        var grid = new Grid();
        var horizontal = orientation == Orientation.Horizontal;
        var index = 0;
        foreach (var child in group.Children)
        {
            var view = Build(child);
            if (view == null) continue;
            if (index > 0)
            {
                var splitter = new GridSplitter
                {
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Transparent
                };
                AddCell(grid, splitter, horizontal, new GridLength(4), index++);
            }
            var size = child switch
            {
                LayoutPositionableGroup<ILayoutPanelElement> p => horizontal ? p.DockWidth : p.DockHeight,
                LayoutPositionableGroup<ILayoutDocumentPane> p => horizontal ? p.DockWidth : p.DockHeight,
                LayoutPositionableGroup<ILayoutAnchorablePane> p => horizontal ? p.DockWidth : p.DockHeight,
                LayoutPositionableGroup<LayoutContent> p => horizontal ? p.DockWidth : p.DockHeight,
                LayoutPositionableGroup<LayoutAnchorable> p => horizontal ? p.DockWidth : p.DockHeight,
                _ => new GridLength(1, GridUnitType.Star)
            };
            AddCell(grid, view, horizontal, size, index++);
        }
        return grid;
    }

    static void AddCell(Grid grid, UIElement view, bool horizontal, GridLength size, int index)
    {
        if (horizontal) { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size }); Grid.SetColumn(view, index); }
        else { grid.RowDefinitions.Add(new RowDefinition { Height = size }); Grid.SetRow(view, index); }
        grid.Children.Add(view);
    }

    TabControl BuildPane<T>(ILayoutElement pane, IList<T> contents, Action<int> select, int selected) where T : LayoutContent
    {
        var tabs = new TabControl { TabStripPlacement = pane is LayoutAnchorablePane ? Dock.Bottom : Dock.Top };
        foreach (var content in contents)
        {
            var header = new DockPanel();
            if (content.CanClose)
            {
                var close = new Button { Content = "×", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                close.Click += (_, _) => CloseFromView(content);
                DockPanel.SetDock(close, Dock.Right);
                header.Children.Add(close);
            }
            header.Children.Add(new TextBlock { Text = content.Title ?? "" });
            if (content is LayoutDocument) { header.ContextMenu = DocumentContextMenu; header.PreviewMouseRightButtonDown += (_, _) => ActiveContent = content; }
            var host = new TabItem { Header = header, Content = content.Content, ToolTip = content.ToolTip };
            _hosts.Add(host);
            tabs.Items.Add(host);
        }
        tabs.SelectedIndex = selected;
        tabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource != tabs || tabs.SelectedIndex < 0) return;
            select(tabs.SelectedIndex);
            ActiveContent = contents[tabs.SelectedIndex];
        };
        return tabs;
    }
}
