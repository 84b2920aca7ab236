// Stand-in for AvalonEdit: highlighting definitions read from .xshd files (name, extensions, named
// colours, keyword sets and spans) and the manager that registers them by name and extension.
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
    IReadOnlyDictionary<string, Color> NamedColors { get; }
    IReadOnlyList<HighlightingKeywords> Keywords { get; }
    IReadOnlyList<HighlightingSpan> Spans { get; }
}

public sealed record HighlightingKeywords(string? Color, IReadOnlyList<string> Words);

public sealed record HighlightingSpan(string? Color, string Begin, string? End, bool Multiline);

public interface IHighlightingDefinitionReferenceResolver
{
    IHighlightingDefinition? GetDefinition(string name);
}

public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
{
    readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This starts empty here, unlike AvalonEdit, whose shared instance comes with its built-in
    /// definitions already registered.
    /// </summary>
    public static HighlightingManager Instance { get; } = new();

    public IEnumerable<IHighlightingDefinition> HighlightingDefinitions => _byName.Values;

    public IHighlightingDefinition? GetDefinition(string name) => _byName.GetValueOrDefault(name);
    public IHighlightingDefinition? GetDefinitionByExtension(string extension) => _byExtension.GetValueOrDefault(extension);

    public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition highlighting)
    {
        _byName[name] = highlighting;
        foreach (var ext in extensions ?? []) _byExtension[ext] = highlighting;
    }
}

