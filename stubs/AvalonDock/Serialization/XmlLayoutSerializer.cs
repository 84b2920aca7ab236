// Stand-in for AvalonDock's XmlLayoutSerializer: writes the manager's layout tree as XML and reads it
// back, asking the callback for each content's object (or reusing the current one by ContentId).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

public class LayoutSerializationCallbackEventArgs(LayoutContent model, object? previousContent) : System.ComponentModel.CancelEventArgs
{
    public LayoutContent Model { get; } = model;
    public object? Content { get; set; } = previousContent;
}

public class XmlLayoutSerializer(DockingManager manager)
{
    public DockingManager Manager { get; } = manager;

    public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

    public void Serialize(string filepath) { using var w = new StreamWriter(filepath); Serialize(w); }
    public void Serialize(Stream stream) { using var w = new StreamWriter(stream, leaveOpen: true); Serialize(w); }
    public void Serialize(TextWriter writer) => new XDocument(Write(Manager.Layout ?? new LayoutRoot())).Save(writer);

    public void Deserialize(string filepath) { using var r = new StreamReader(filepath); Deserialize(r); }
    public void Deserialize(Stream stream) { using var r = new StreamReader(stream, leaveOpen: true); Deserialize(r); }

    public void Deserialize(TextReader reader)
    {
        var xml = XDocument.Load(reader).Root ?? throw new InvalidDataException("Empty layout file.");
        var previous = (Manager.Layout?.Descendents() ?? []).OfType<LayoutContent>()
            .Where(c => c.ContentId != null).GroupBy(c => c.ContentId!).ToDictionary(g => g.Key, g => g.First().Content);
        var root = new LayoutRoot { RootPanel = xml.Element("RootPanel")?.Elements().Select(Read).OfType<LayoutPanel>().FirstOrDefault() ?? new LayoutPanel() };
        foreach (var fw in xml.Element("FloatingWindows")?.Elements() ?? []) if (Read(fw) is LayoutFloatingWindow w) root.FloatingWindows.Add(w);
        foreach (var h in xml.Element("Hidden")?.Elements() ?? []) if (Read(h) is LayoutAnchorable a) root.Hidden.Add(a);
        // Detach the old contents so each can be shown again in the new tree.
        foreach (var c in (Manager.Layout?.Descendents() ?? []).OfType<LayoutContent>().ToList()) c.Content = null;
        foreach (var content in root.Descendents().OfType<LayoutContent>().ToList())
        {
            var args = new LayoutSerializationCallbackEventArgs(content, content.ContentId != null && previous.TryGetValue(content.ContentId, out var old) ? old : null);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel || args.Content == null) content.Parent?.RemoveChild(content);
            else content.Content = args.Content;
        }
        Manager.Layout = root;
    }

    /// <summary>
    /// This stub writes its own XML. Contents keep only ContentId, Title, IsSelected and CanClose,
    /// groups keep only Orientation and dock sizes, and the four sides are not written.
    /// AvalonDock's serializer uses XmlSerializer and also stores floating sizes and positions and
    /// the contents of the sides.
    /// </summary>
    static XElement Write(ILayoutElement element)
    {
        var x = new XElement(element.GetType().Name);
        switch (element)
        {
            case LayoutRoot r:
                x.Add(new XElement("RootPanel", r.RootPanel == null ? null : Write(r.RootPanel)));
                x.Add(new XElement("FloatingWindows", r.FloatingWindows.Select(Write)));
                x.Add(new XElement("Hidden", r.Hidden.Select(Write)));
                return x;
            case LayoutContent c:
                x.SetAttributeValue("ContentId", c.ContentId);
                x.SetAttributeValue("Title", c.Title);
                x.SetAttributeValue("IsSelected", c.IsSelected);
                x.SetAttributeValue("CanClose", c.CanClose);
                return x;
        }
        if (element is ILayoutOrientableGroup o) x.SetAttributeValue("Orientation", o.Orientation);
        foreach (var p in new[] { "DockWidth", "DockHeight" })
            if (element.GetType().GetProperty(p)?.GetValue(element) is GridLength g)
                x.SetAttributeValue(p, new GridLengthConverter().ConvertToInvariantString(g));
        if (element is ILayoutContainer container) x.Add(container.Children.Select(Write));
        return x;
    }

    static ILayoutElement? Read(XElement x)
    {
        var type = typeof(LayoutRoot).Assembly.GetType("AvalonDock.Layout." + x.Name.LocalName);
        if (type == null || Activator.CreateInstance(type) is not ILayoutElement element) return null;
        if (element is LayoutContent c)
        {
            c.ContentId = (string?)x.Attribute("ContentId");
            c.Title = (string?)x.Attribute("Title");
            c.CanClose = (bool?)x.Attribute("CanClose") ?? true;
            if ((bool?)x.Attribute("IsSelected") == true) c.SetSelected(true);
            return c;
        }
        if (element is ILayoutOrientableGroup o && Enum.TryParse<Orientation>((string?)x.Attribute("Orientation"), out var orientation))
            o.Orientation = orientation;
        foreach (var p in new[] { "DockWidth", "DockHeight" })
            if ((string?)x.Attribute(p) is { } v)
                type.GetProperty(p)!.SetValue(element, (GridLength)new GridLengthConverter().ConvertFromInvariantString(v)!);
        var children = x.Elements().Select(Read).Where(e => e != null).ToList();
        var selected = children.FindIndex(ch => ch is LayoutContent { IsSelected: true });
        switch (element)
        {
            case LayoutAnchorableFloatingWindow fw: fw.RootPanel = children.OfType<LayoutAnchorablePaneGroup>().FirstOrDefault(); break;
            case LayoutDocumentFloatingWindow fw: fw.RootPanel = children.OfType<LayoutDocumentPaneGroup>().FirstOrDefault(); break;
            default:
                var add = type.GetProperty("Children")!.PropertyType.GetMethod("Add")!;
                var list = type.GetProperty("Children")!.GetValue(element);
                foreach (var child in children) add.Invoke(list, [child]);
                break;
        }
        if (selected >= 0 && element is LayoutDocumentPane dp) dp.SelectedContentIndex = selected;
        if (selected >= 0 && element is LayoutAnchorablePane ap) ap.SelectedContentIndex = selected;
        return element;
    }
}
