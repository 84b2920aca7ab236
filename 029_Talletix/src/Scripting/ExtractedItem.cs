namespace Talletix.Scripting;

/// <summary>
/// One item a vision model read off a page frame: an optional title, the raw text it saw, and the
/// named fields it extracted.
/// </summary>
public sealed class ExtractedItem
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public Dictionary<string, object?> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The fields as one flat dictionary, with the title under "title" when there is one.</summary>
    public Dictionary<string, object?> ToDictionary()
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(Title))
            result["title"] = Title;
        foreach (var (key, value) in Fields)
            result[key] = value;
        return result;
    }
}
