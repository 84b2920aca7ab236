// Stand-in for AvalonDock: the contents (documents and anchorables), the root and the tree helpers.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

namespace AvalonDock.Layout;

[Flags]
public enum AnchorableShowStrategy : byte { Most = 1, Left = 2, Right = 4, Top = 16, Bottom = 32 }

[ContentProperty(nameof(Content))]
public abstract class LayoutContent : LayoutElement
{
    object? _content;
    string? _title;
    bool _isSelected;
    bool _isActive;

    public string? Title { get => _title; set { _title = value; NotifyChanged(); } }
    public string? ContentId { get; set; }
    public object? ToolTip { get; set; }
    /// <summary>
    /// Stored only: this stub's tab headers show the title but no icon, whereas AvalonDock shows
    /// IconSource in the header.
    /// </summary>
    public System.Windows.Media.ImageSource? IconSource { get; set; }
    public bool CanClose { get; set; } = true;
    /// <summary>
    /// Nothing in this stub reads CanFloat, and there are no Float or Dock methods like the ones
    /// AvalonDock's LayoutContent has.
    /// </summary>
    public bool CanFloat { get; set; } = true;
    public double FloatingWidth { get; set; }
    public double FloatingHeight { get; set; }
    public double FloatingLeft { get; set; }
    public double FloatingTop { get; set; }

    public object? Content { get => _content; set { _content = value; NotifyChanged(); } }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value && Parent is LayoutDocumentPane dp) dp.SelectedContentIndex = dp.IndexOfChild(this);
            else if (value && Parent is LayoutAnchorablePane ap) ap.SelectedContentIndex = ap.IndexOfChild(this);
            else SetSelected(value);
        }
    }

    internal void SetSelected(bool value) => _isSelected = value;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
            if (value)
            {
                IsSelected = true;
                if (Root?.Manager is { } manager) manager.ActiveContent = this;
            }
        }
    }

    public bool IsFloating => Parent is ILayoutElement p && Ancestors(p).Any(a => a is LayoutFloatingWindow);

    static IEnumerable<ILayoutElement> Ancestors(ILayoutElement e)
    {
        for (ILayoutElement? x = e; x != null; x = x.Parent) yield return x;
    }

    public event EventHandler? IsActiveChanged;
    public event EventHandler<System.ComponentModel.CancelEventArgs>? Closing;
    public event EventHandler? Closed;

    /// <summary>Asks Closing's handlers, then takes the content out of the layout and raises Closed.</summary>
    public virtual void Close()
    {
        var args = new System.ComponentModel.CancelEventArgs();
        Closing?.Invoke(this, args);
        if (args.Cancel) return;
        var root = Root as LayoutRoot;
        Parent?.RemoveChild(this);
        Closed?.Invoke(this, EventArgs.Empty);
        root?.Manager?.OnContentClosed(this);
    }
}

public class LayoutDocument : LayoutContent { }

public class LayoutAnchorable : LayoutContent
{
    ILayoutContainer? _previousContainer;

    public bool CanHide { get; set; } = true;
    public bool CanAutoHide { get; set; } = true;
    public bool CanDockAsTabbedDocument { get; set; } = true;
    public double AutoHideWidth { get; set; }
    public double AutoHideHeight { get; set; }
    public double AutoHideMinWidth { get; set; } = 100;
    public double AutoHideMinHeight { get; set; } = 100;

    public bool IsHidden => Parent is LayoutRoot;
    public bool IsVisible => Parent != null && !IsHidden;
    public bool IsAutoHidden => Parent is LayoutAnchorGroup;

    public event EventHandler? IsVisibleChanged;
    public event EventHandler<System.ComponentModel.CancelEventArgs>? Hiding;

    /// <summary>Moves the anchorable to the root's hidden list, remembering where it stood.</summary>
    public void Hide()
    {
        if (IsHidden || Root is not LayoutRoot root) return;
        var args = new System.ComponentModel.CancelEventArgs();
        Hiding?.Invoke(this, args);
        if (args.Cancel) return;
        _previousContainer = Parent;
        Parent?.RemoveChild(this);
        root.Hidden.Add(this);
        IsVisibleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Brings a hidden anchorable back to the pane it was hidden from (or the first pane).</summary>
    public void Show()
    {
        if (!IsHidden || Parent is not LayoutRoot root) return;
        root.Hidden.Remove(this);
        var target = _previousContainer as LayoutAnchorablePane;
        if (target?.Root != root) target = root.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
        if (target == null)
        {
            target = new LayoutAnchorablePane();
            root.RootPanel ??= new LayoutPanel();
            root.RootPanel.Children.Add(target);
        }
        target.Children.Add(this);
        IsSelected = true;
        IsVisibleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Adds the anchorable to the manager's layout, in a pane at the side the strategy names.</summary>
    public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy)
    {
        var root = manager.Layout ?? (manager.Layout = new LayoutRoot());
        root.RootPanel ??= new LayoutPanel();
        var pane = new LayoutAnchorablePane(this);
        var panel = root.RootPanel;
        var horizontal = strategy.HasFlag(AnchorableShowStrategy.Left) || strategy.HasFlag(AnchorableShowStrategy.Right);
        if (panel.Children.Count > 1 && panel.Orientation != (horizontal ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical))
        {
            var inner = new LayoutPanel { Orientation = panel.Orientation };
            foreach (var child in panel.Children.ToList()) inner.Children.Add(child);
            panel.Children.Add(inner);
        }
        panel.Orientation = horizontal ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;
        if (strategy.HasFlag(AnchorableShowStrategy.Left) || strategy.HasFlag(AnchorableShowStrategy.Top)) panel.Children.Insert(0, pane);
        else panel.Children.Add(pane);
    }

    /// <summary>
    /// Has an empty body in this stub. AvalonDock moves the anchorable between its pane and an
    /// anchor group on a side of the root, so here IsAutoHidden turns true only if other code
    /// places the anchorable in a LayoutAnchorGroup.
    /// </summary>
    public void ToggleAutoHide() { }

    public override void Close()
    {
        if (CanHide) Hide(); else base.Close();
    }
}

[ContentProperty(nameof(RootPanel))]
public class LayoutRoot : LayoutElement, ILayoutRoot, ILayoutContainer
{
    LayoutPanel? _rootPanel;

    public LayoutRoot()
    {
        RootPanel = new LayoutPanel();
        foreach (var side in new[] { LeftSide, RightSide, TopSide, BottomSide }) side.Parent = this;
        Hidden.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (LayoutAnchorable a in e.NewItems) a.Parent = this;
            RaiseUpdated();
        };
        FloatingWindows.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (LayoutFloatingWindow w in e.NewItems) w.Parent = this;
            RaiseUpdated();
        };
    }

    public DockingManager? Manager { get; internal set; }

    public LayoutPanel? RootPanel
    {
        get => _rootPanel;
        set { _rootPanel = value; if (value != null) value.Parent = this; RaiseUpdated(); }
    }

    public LayoutAnchorSide LeftSide { get; } = new();
    public LayoutAnchorSide RightSide { get; } = new();
    public LayoutAnchorSide TopSide { get; } = new();
    public LayoutAnchorSide BottomSide { get; } = new();
    public ObservableCollection<LayoutFloatingWindow> FloatingWindows { get; } = new();
    public ObservableCollection<LayoutAnchorable> Hidden { get; } = new();

    public LayoutContent? ActiveContent { get => Manager?.ActiveContent as LayoutContent; set { if (Manager != null) Manager.ActiveContent = value; } }

    public IEnumerable<ILayoutElement> Children
    {
        get
        {
            if (_rootPanel != null) yield return _rootPanel;
            yield return LeftSide; yield return RightSide; yield return TopSide; yield return BottomSide;
            foreach (var w in FloatingWindows) yield return w;
            foreach (var h in Hidden) yield return h;
        }
    }

    public int ChildrenCount => Children.Count();

    public void RemoveChild(ILayoutElement element)
    {
        if (element == _rootPanel) RootPanel = null;
        else if (element is LayoutFloatingWindow w) FloatingWindows.Remove(w);
        else if (element is LayoutAnchorable a) Hidden.Remove(a);
    }

    public void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement)
    {
        if (oldElement == _rootPanel) RootPanel = newElement as LayoutPanel;
    }

    public event EventHandler? Updated;

    internal void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);
}

public static class Extensions
{
    /// <summary>Every element below this one, depth first.</summary>
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
    {
        if (element is not ILayoutContainer container) yield break;
        foreach (var child in container.Children)
        {
            yield return child;
            foreach (var d in child.Descendents()) yield return d;
        }
    }

    public static T? FindParent<T>(this ILayoutElement element)
    {
        for (var p = element.Parent; p != null; p = p.Parent)
            if (p is T t) return t;
        return default;
    }
}
