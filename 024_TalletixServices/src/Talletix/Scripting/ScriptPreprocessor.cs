using System.Text;
using System.Text.RegularExpressions;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>
/// A script ready to run: the included library files followed by the script itself, the header
/// directives read from it, and a map from combined lines back to the file lines.
/// </summary>
public sealed class PreprocessedScript
{
    private readonly List<(int CombinedStart, string Path, int LineCount)> _segments;

    internal PreprocessedScript(string combinedSource, int? timeoutMs, bool requiresContext, List<(int, string, int)> segments)
    {
        CombinedSource = combinedSource;
        TimeoutMs = timeoutMs;
        RequiresContext = requiresContext;
        _segments = segments;
    }

    public string CombinedSource { get; }
    /// <summary>From an "@timeout &lt;ms&gt;" header directive; null when there is none.</summary>
    public int? TimeoutMs { get; }
    /// <summary>From an "@page" header directive: the script needs a browser page to run against.</summary>
    public bool RequiresContext { get; }

    /// <summary>The file and 1-based line that a 1-based line of CombinedSource came from.</summary>
    public (string Path, int Line) TranslateLine(int combinedLine)
    {
        foreach (var (start, path, count) in _segments)
        {
            if (combinedLine >= start && combinedLine < start + count) return (path, combinedLine - start + 1);
        }
        var last = _segments.Count > 0 ? _segments[^1] : (1, "", 0);
        return (last.Item2, combinedLine);
    }
}

/// <summary>
/// Reads the header comment directives of a script ("//", "--" or "#" comments before the first
/// code line): "@timeout &lt;ms&gt;", "@page" and "@include &lt;path&gt;". Included files are
/// resolved as workspace scripts from the script's folder, else from the workspace lib/ folder,
/// and inlined once each, before the script.
/// </summary>
public sealed partial class ScriptPreprocessor(IFileSystem? fileSystem = null)
{
    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    [GeneratedRegex(@"^\s*(?://|--|#)\s*@(?<name>[A-Za-z][\w-]*)\s*(?<value>.*?)\s*$")]
    private static partial Regex DirectivePattern();

    public PreprocessedScript Process(ScriptFile file, Workspace? workspace)
        => Build(file.Content, file.FilePath, workspace);

    public PreprocessedScript ProcessContent(string content, string fileName)
        => Build(content, fileName, null);

    private PreprocessedScript Build(string content, string path, Workspace? workspace)
    {
        int? timeoutMs = null;
        var requiresContext = false;
        var includes = new List<string>();
        foreach (var line in SplitLines(content))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var match = DirectivePattern().Match(line);
            if (!match.Success)
            {
                // Plain comments may sit among the directives; the first code line ends the header.
                if (Regex.IsMatch(line, @"^\s*(//|--|#)")) continue;
                break;
            }
            var value = match.Groups["value"].Value;
            switch (match.Groups["name"].Value.ToLowerInvariant())
            {
                case "timeout" when int.TryParse(value, out var ms) && ms > 0: timeoutMs = ms; break;
                case "page": requiresContext = true; break;
                case "include" when value.Length > 0: includes.Add(value.Trim('"', '\'')); break;
            }
        }

        var combined = new StringBuilder();
        var segments = new List<(int, string, int)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(path) };
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        foreach (var include in includes)
        {
            var includePath = ResolveInclude(include, directory, workspace)
                ?? throw new FileNotFoundException($"Included script not found: '{include}' (from {Path.GetFileName(path)})");
            if (!seen.Add(includePath)) continue;
            Append(combined, segments, includePath, _fileSystem.ReadAllText(includePath));
        }
        Append(combined, segments, path, content);
        return new PreprocessedScript(combined.ToString(), timeoutMs, requiresContext, segments);
    }

    private string? ResolveInclude(string include, string directory, Workspace? workspace)
    {
        if (workspace is null)
        {
            var candidate = Path.GetFullPath(Path.Combine(directory, include));
            return _fileSystem.FileExists(candidate) ? candidate : null;
        }
        return workspace.ResolveScriptPath(include, directory)
            ?? workspace.ResolveScriptPath(include, Path.Combine(workspace.RootPath, "lib"));
    }

    private static void Append(StringBuilder combined, List<(int, string, int)> segments, string path, string text)
    {
        var lines = SplitLines(text);
        var start = segments.Count == 0 ? 1 : segments[^1].Item1 + segments[^1].Item3;
        segments.Add((start, path, lines.Length));
        foreach (var line in lines) combined.Append(line).Append('\n');
    }

    private static string[] SplitLines(string text) => text.Replace("\r\n", "\n").Split('\n');
}
