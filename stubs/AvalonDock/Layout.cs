// Stand-in for AvalonDock (Dirkster.AvalonDock): the layout model — a tree of panels, pane groups,
// panes and contents under a LayoutRoot, with side and floating areas. Changes are reported upward so
// the DockingManager can rebuild its view.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout;

/// <summary>
/// AvalonDock's layout elements raise property-change notifications. Here, properties change
/// silently, and only NotifyChanged tells the manager that something changed.
/// </summary>
public interface ILayoutElement
{
    ILayoutContainer? Parent { get; }
    ILayoutRoot? Root { get; }
}

public interface ILayoutContainer : ILayoutElement
{
    IEnumerable<ILayoutElement> Children { get; }
    int ChildrenCount { get; }
    void RemoveChild(ILayoutElement element);
    void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement);
}

/// <summary>
/// This stub's root interface offers only Manager and RootPanel. AvalonDock's also exposes the four
/// sides, the floating windows and the hidden anchorables.
/// </summary>
public interface ILayoutRoot
{
    DockingManager? Manager { get; }
    LayoutPanel? RootPanel { get; }
}

public interface ILayoutPanelElement : ILayoutElement { }
public interface ILayoutPane : ILayoutContainer, ILayoutPanelElement { }
public interface ILayoutDocumentPane : ILayoutPane { }
public interface ILayoutAnchorablePane : ILayoutPane { }
public interface ILayoutOrientableGroup { Orientation Orientation { get; set; } }

public abstract class LayoutElement : DependencyObject, ILayoutElement
{
    public ILayoutContainer? Parent { get; internal set; }

    public ILayoutRoot? Root
    {
        get
        {
            ILayoutElement? e = this;
            while (e != null && e is not ILayoutRoot) e = e.Parent;
            return e as ILayoutRoot;
        }
    }

    /// <summary>Tells the root that the tree changed, so its manager redraws.</summary>
    protected internal void NotifyChanged() => (Root as LayoutRoot)?.RaiseUpdated();
}

public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : class, ILayoutElement
{
    protected LayoutGroup()
    {
        Children.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (LayoutElement old in e.OldItems) if (old.Parent == this) old.Parent = null;
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                {
                    var el = (LayoutElement)(object)item;
                    if (el.Parent != null && el.Parent != this) el.Parent.RemoveChild(el);
                    el.Parent = this;
                }
            OnChildrenChanged(e);
            NotifyChanged();
        };
    }

    public ObservableCollection<T> Children { get; } = new();
    IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;
    public int ChildrenCount => Children.Count;

    public void RemoveChild(ILayoutElement element) { if (element is T t) Children.Remove(t); }
    public void RemoveChildAt(int index) => Children.RemoveAt(index);
    public void InsertChildAt(int index, T element) => Children.Insert(index, element);
    public int IndexOfChild(ILayoutElement element) => element is T t ? Children.IndexOf(t) : -1;

    public void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement)
    {
        var i = IndexOfChild(oldElement);
        if (i >= 0 && newElement is T t) Children[i] = t;
    }

    protected virtual void OnChildrenChanged(NotifyCollectionChangedEventArgs e) { }
}

public abstract class LayoutPositionableGroup<T> : LayoutGroup<T> where T : class, ILayoutElement
{
    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);
    public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);
    public double DockMinWidth { get; set; } = 25;
    public double DockMinHeight { get; set; } = 25;
    public double FloatingWidth { get; set; }
    public double FloatingHeight { get; set; }
    public double FloatingLeft { get; set; }
    public double FloatingTop { get; set; }
}

[ContentProperty(nameof(Children))]
public class LayoutPanel : LayoutPositionableGroup<ILayoutPanelElement>, ILayoutPanelElement, ILayoutOrientableGroup
{
    public LayoutPanel() { }
    public LayoutPanel(ILayoutPanelElement firstChild) => Children.Add(firstChild);
    public Orientation Orientation { get; set; }
}

[ContentProperty(nameof(Children))]
public class LayoutDocumentPaneGroup : LayoutPositionableGroup<ILayoutDocumentPane>, ILayoutDocumentPane, ILayoutOrientableGroup
{
    public LayoutDocumentPaneGroup() { }
    public LayoutDocumentPaneGroup(LayoutDocumentPane firstChild) => Children.Add(firstChild);
    public Orientation Orientation { get; set; }
}

[ContentProperty(nameof(Children))]
public class LayoutAnchorablePaneGroup : LayoutPositionableGroup<ILayoutAnchorablePane>, ILayoutAnchorablePane, ILayoutOrientableGroup
{
    public LayoutAnchorablePaneGroup() { }
    public LayoutAnchorablePaneGroup(LayoutAnchorablePane firstChild) => Children.Add(firstChild);
    public Orientation Orientation { get; set; }
}

/// <summary>A pane of contents shown as tabs, one of them selected.</summary>
public abstract class LayoutContentPane<T> : LayoutPositionableGroup<T> where T : LayoutContent
{
    int _selected = -1;

    public string? Name { get; set; }

    public int SelectedContentIndex
    {
        get => _selected;
        set
        {
            if (value == _selected) return;
            if (_selected >= 0 && _selected < Children.Count) Children[_selected].SetSelected(false);
            _selected = value;
            if (_selected >= 0 && _selected < Children.Count) Children[_selected].SetSelected(true);
            NotifyChanged();
        }
    }

    public LayoutContent? SelectedContent => _selected >= 0 && _selected < Children.Count ? Children[_selected] : null;

    protected override void OnChildrenChanged(NotifyCollectionChangedEventArgs e)
    {
        if (Children.Count == 0) _selected = -1;
        else if (_selected < 0 || _selected >= Children.Count) SelectedContentIndex = Children.Count - 1;
    }
}

[ContentProperty(nameof(Children))]
public class LayoutDocumentPane : LayoutContentPane<LayoutContent>, ILayoutDocumentPane
{
    public LayoutDocumentPane() { }
    public LayoutDocumentPane(LayoutContent firstChild) => Children.Add(firstChild);
}

[ContentProperty(nameof(Children))]
public class LayoutAnchorablePane : LayoutContentPane<LayoutAnchorable>, ILayoutAnchorablePane
{
    public LayoutAnchorablePane() { }
    public LayoutAnchorablePane(LayoutAnchorable anchorable) => Children.Add(anchorable);
}

[ContentProperty(nameof(Children))]
public class LayoutAnchorGroup : LayoutGroup<LayoutAnchorable>
{
    public LayoutAnchorGroup() { }
    public LayoutAnchorGroup(LayoutAnchorable anchorable) => Children.Add(anchorable);
}

[ContentProperty(nameof(Children))]
public class LayoutAnchorSide : LayoutGroup<LayoutAnchorGroup> { }

public abstract class LayoutFloatingWindow : LayoutElement, ILayoutContainer
{
    public abstract IEnumerable<ILayoutElement> Children { get; }
    public int ChildrenCount => Children.Count();
    public abstract void RemoveChild(ILayoutElement element);
    public abstract void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement);
}

[ContentProperty(nameof(RootPanel))]
public class LayoutAnchorableFloatingWindow : LayoutFloatingWindow
{
    LayoutAnchorablePaneGroup? _rootPanel;

    public LayoutAnchorablePaneGroup? RootPanel
    {
        get => _rootPanel;
        set { _rootPanel = value; if (value != null) value.Parent = this; NotifyChanged(); }
    }

    public override IEnumerable<ILayoutElement> Children => _rootPanel == null ? [] : [_rootPanel];
    public override void RemoveChild(ILayoutElement element) { if (element == _rootPanel) RootPanel = null; }
    public override void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement)
    {
        if (oldElement == _rootPanel) RootPanel = newElement as LayoutAnchorablePaneGroup;
    }
}

[ContentProperty(nameof(RootPanel))]
public class LayoutDocumentFloatingWindow : LayoutFloatingWindow
{
    LayoutDocumentPaneGroup? _rootPanel;

    public LayoutDocumentPaneGroup? RootPanel
    {
        get => _rootPanel;
        set { _rootPanel = value; if (value != null) value.Parent = this; NotifyChanged(); }
    }

    public override IEnumerable<ILayoutElement> Children => _rootPanel == null ? [] : [_rootPanel];
    public override void RemoveChild(ILayoutElement element) { if (element == _rootPanel) RootPanel = null; }
    public override void ReplaceChild(ILayoutElement oldElement, ILayoutElement newElement)
    {
        if (oldElement == _rootPanel) RootPanel = newElement as LayoutDocumentPaneGroup;
    }
}
