using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>What one dependency read found: every declared file with its edges, and the extractors the manifest names.</summary>
public sealed record WorkspaceDependencySnapshot(
    IReadOnlyList<WorkspaceDependencyFile> Files,
    IReadOnlyList<WorkspaceExtractorDependencyRoot> Extractors,
    bool InventoryComplete);

/// <summary>The result of reading a workspace's declared sources for dependencies.</summary>
public sealed class WorkspaceDependencyDiscovery(WorkspaceDependencySnapshot snapshot)
{
    public WorkspaceDependencySnapshot Snapshot { get; } = snapshot;
}

/// <summary>
/// Reads declared workspace sources without running them. Script modules depend on the relative
/// modules they import or require; JSON files (manifest, descriptors, schemas) depend on every
/// declared file one of their strings names, relative to their own folder or to the root. A file
/// is complete when its text could be read and every relative reference it makes is declared.
/// </summary>
public static partial class WorkspaceDependencySourceReader
{
    private static readonly JsonDocumentOptions Json = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 };

    public static WorkspaceDependencyDiscovery Read(IReadOnlyList<WorkspaceDependencySourceFile> source, bool complete)
    {
        ArgumentNullException.ThrowIfNull(source);
        var declared = source.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
        WorkspaceDependencyFile[] files = [.. source.Select(file => ReadFile(file, declared))
            .OrderBy(static file => file.Path, WorkspaceRevisionPortablePath.CanonicalComparer)];
        var manifest = source.FirstOrDefault(static file => file.Path == "extractors.json");
        return new(new WorkspaceDependencySnapshot(files, ReadExtractors(manifest, declared), complete && files.All(static file => file.Complete)));
    }

    private static WorkspaceDependencyFile ReadFile(WorkspaceDependencySourceFile file, HashSet<string> declared)
    {
        if (file.Text is null) return new(file.Path, file.Kind, file.ContentSha256, file.Length, [], false);
        var dependencies = new SortedSet<string>(StringComparer.Ordinal);
        bool complete = true;
        if (file.Path.EndsWith(".js", StringComparison.Ordinal))
        {
            foreach (Match match in ModuleSpecifier().Matches(file.Text))
            {
                string specifier = match.Groups["spec"].Value;
                // Bare specifiers name host modules, which are not workspace files.
                if (!specifier.StartsWith("./", StringComparison.Ordinal) && !specifier.StartsWith("../", StringComparison.Ordinal)) continue;
                string? path = Resolve(file.Path, specifier);
                string? found = path is null ? null : declared.Contains(path) ? path : declared.Contains(path + ".js") ? path + ".js" : null;
                if (found is null) complete = false;
                else if (found != file.Path) dependencies.Add(found);
            }
        }
        else if (file.Path.EndsWith(".json", StringComparison.Ordinal))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(file.Text, Json);
                foreach (string text in Strings(document.RootElement))
                {
                    string value = text.Split('#')[0];
                    if (value.Length == 0 || value.Contains("://", StringComparison.Ordinal)) continue;
                    bool relative = value.StartsWith("./", StringComparison.Ordinal) || value.StartsWith("../", StringComparison.Ordinal);
                    string? path = relative ? Resolve(file.Path, value) : value;
                    if (path is not null && path != file.Path && declared.Contains(path)) dependencies.Add(path);
                    else if (relative) complete = false;
                }
            }
            catch (JsonException) { complete = false; }
        }
        return new(file.Path, file.Kind, file.ContentSha256, file.Length, [.. dependencies], complete);
    }

    private static IReadOnlyList<WorkspaceExtractorDependencyRoot> ReadExtractors(WorkspaceDependencySourceFile? manifest, HashSet<string> declared)
    {
        if (manifest?.Text is null) return [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(manifest.Text, Json);
            if (!document.RootElement.TryGetProperty("extractors", out JsonElement items) || items.ValueKind != JsonValueKind.Array) return [];
            var roots = new Dictionary<string, WorkspaceExtractorDependencyRoot>(StringComparer.Ordinal);
            foreach (JsonElement item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.String) continue;
                // The manifest itself always holds the entry; a separate descriptor file named by the
                // entry holds the rest of its definition.
                var paths = new SortedSet<string>(StringComparer.Ordinal) { manifest.Path };
                foreach (string name in new[] { "descriptor", "definition", "path", "source" })
                    if (item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String &&
                        (value.GetString()!.StartsWith("./", StringComparison.Ordinal) ? Resolve(manifest.Path, value.GetString()!) : value.GetString()) is { } path &&
                        path.EndsWith(".json", StringComparison.Ordinal) && declared.Contains(path))
                        paths.Add(path);
                roots.TryAdd(id.GetString()!, new WorkspaceExtractorDependencyRoot(id.GetString()!, [.. paths]));
            }
            return [.. roots.Values];
        }
        catch (JsonException) { return []; }
    }

    private static IEnumerable<string> Strings(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String: yield return element.GetString()!; break;
            case JsonValueKind.Array: foreach (JsonElement item in element.EnumerateArray()) foreach (string text in Strings(item)) yield return text; break;
            case JsonValueKind.Object: foreach (JsonProperty property in element.EnumerateObject()) foreach (string text in Strings(property.Value)) yield return text; break;
        }
    }

    /// <summary>Resolves a "./" or "../" reference against the folder of from; null when it leaves the workspace.</summary>
    private static string? Resolve(string from, string reference)
    {
        var segments = from.Split('/').SkipLast(1).ToList();
        foreach (string segment in reference.Split('/'))
        {
            if (segment is "" or ".") continue;
            if (segment == "..") { if (segments.Count == 0) return null; segments.RemoveAt(segments.Count - 1); }
            else segments.Add(segment);
        }
        return segments.Count == 0 ? null : string.Join('/', segments);
    }

    [GeneratedRegex("""(?:\bfrom\s*|\bimport\s*\(?\s*|\brequire\s*\(\s*)["'](?<spec>[^"'\r\n]+)["']""")]
    private static partial Regex ModuleSpecifier();
}
