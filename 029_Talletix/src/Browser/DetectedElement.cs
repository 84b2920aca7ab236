namespace Talletix.Browser;

/// <summary>The kinds of page element the inspector lists.</summary>
public enum ElementType
{
    Heading,
    Link,
    Button,
    Input
}

/// <summary>
/// One way to find an element again. Type is the selector kind CdpInputService takes ("css" or
/// "xpath"); MatchCount is how many nodes it matched on the page when it was made.
/// </summary>
public sealed class SelectorOption
{
    public string Type { get; set; } = "css";
    public string Value { get; set; } = "";
    public int MatchCount { get; set; }
}

/// <summary>
/// An element found by PageNavigationService. Context is the nearest landmark ("nav", "header",
/// "footer", "main", "article", "aside" or "body"); Visibility is "visible" or "suspicious" (drawn
/// off-page, transparent or too small to read).
/// </summary>
public sealed class DetectedElement
{
    public ElementType Type { get; set; }
    public string? Text { get; set; }
    public string? Href { get; set; }
    public string? Context { get; set; }
    public string? Visibility { get; set; }
    /// <summary>1 to 6 for headings, 0 for everything else.</summary>
    public int HeadingLevel { get; set; }
    public List<SelectorOption> AlternateSelectors { get; set; } = [];
}
