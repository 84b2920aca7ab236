// Stand-in for AvalonEdit: reads an .xshd highlighting definition.
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    static readonly XNamespace Ns = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

    /// <summary>
    /// The resolver goes unused in this stub, which reads only colors, keywords and spans;
    /// AvalonEdit uses the resolver to resolve imported definitions and also builds rule sets and
    /// rules.
    /// </summary>
    public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver? resolver)
    {
        var root = XDocument.Load(reader).Root;
        if (root == null || root.Name != Ns + "SyntaxDefinition")
            throw new XmlException("Not an xshd SyntaxDefinition.");
        var colors = new Dictionary<string, Color>();
        foreach (var c in root.Elements(Ns + "Color"))
        {
            var name = (string?)c.Attribute("name");
            var fg = (string?)c.Attribute("foreground");
            if (name != null && fg != null && ColorConverter.ConvertFromString(fg) is Color color) colors[name] = color;
        }
        var keywords = root.Descendants(Ns + "Keywords")
            .Select(k => new HighlightingKeywords((string?)k.Attribute("color"), k.Elements(Ns + "Word").Select(w => w.Value).ToList()))
            .ToList();
        var spans = root.Descendants(Ns + "Span")
            .Select(s => new HighlightingSpan((string?)s.Attribute("color"),
                (string?)s.Element(Ns + "Begin") ?? (string?)s.Attribute("begin") ?? "",
                (string?)s.Element(Ns + "End") ?? (string?)s.Attribute("end"),
                (bool?)s.Attribute("multiline") ?? false))
            .ToList();
        return new XshdDefinition((string?)root.Attribute("name") ?? "", colors, keywords, spans);
    }

    sealed record XshdDefinition(string Name, IReadOnlyDictionary<string, Color> NamedColors,
        IReadOnlyList<HighlightingKeywords> Keywords, IReadOnlyList<HighlightingSpan> Spans) : IHighlightingDefinition;
}
