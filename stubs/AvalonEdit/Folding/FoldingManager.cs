// Stand-in for AvalonEdit: folding. The manager keeps the fold sections of a document in step with
// the folding strategy's output (kept folded state by start offset); the plain text surface shows
// every line.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

public class NewFolding : ISegment
{
    public NewFolding() { }
    public NewFolding(int start, int end)
    {
        if (end < start) throw new ArgumentException("end must be greater than or equal to start");
        StartOffset = start; EndOffset = end;
    }

    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
    public string? Name { get; set; }
    public bool DefaultClosed { get; set; }
    public bool IsDefinition { get; set; }
    int ISegment.Offset => StartOffset;
    int ISegment.Length => EndOffset - StartOffset;
}

public sealed class FoldingSection(int start, int end, string title, bool isFolded)
{
    public int StartOffset { get; internal set; } = start;
    public int EndOffset { get; internal set; } = end;
    public string Title { get; set; } = title;
    public bool IsFolded { get; set; } = isFolded;
}

public sealed class FoldingManager
{
    readonly List<FoldingSection> _foldings = [];

    FoldingManager(TextArea area) => TextArea = area;

    public TextArea TextArea { get; }
    public IEnumerable<FoldingSection> AllFoldings => _foldings;

    public static FoldingManager Install(TextArea textArea) => new(textArea);
    public static void Uninstall(FoldingManager manager) => manager._foldings.Clear();

    /// <summary>Replaces the sections; one that starts where an old one did keeps its folded state.</summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var folded = _foldings.Where(f => f.IsFolded).Select(f => f.StartOffset).ToHashSet();
        var known = _foldings.Select(f => f.StartOffset).ToHashSet();
        var kept = _foldings.Where(f => firstErrorOffset >= 0 && f.StartOffset >= firstErrorOffset).ToList();
        _foldings.Clear();
        foreach (var f in newFoldings.Where(f => firstErrorOffset < 0 || f.StartOffset < firstErrorOffset))
            _foldings.Add(new FoldingSection(f.StartOffset, f.EndOffset, f.Name ?? "...",
                known.Contains(f.StartOffset) ? folded.Contains(f.StartOffset) : f.DefaultClosed));
        _foldings.AddRange(kept);
        _foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
    }
}
