namespace Talletix.Models;

/// <summary>Which side of its target a tour step or hint card prefers to open on.</summary>
public enum HintPosition { Right, Left, Top, Bottom }

/// <summary>
/// One card of a tour. A step names its target by pane ContentId or by element name; with
/// neither it is shown centred over the window.
/// </summary>
public class TourStep
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? TargetContentId { get; set; }
    public string? TargetElementName { get; set; }
    /// <summary>Shows (and activates) the target pane before the card opens.</summary>
    public bool EnsureVisible { get; set; }
    public HintPosition PreferredPosition { get; set; } = HintPosition.Right;
    /// <summary>Label of the step's action button; the button shows only with OnAction set.</summary>
    public string? ActionLabel { get; set; }
    public Action? OnAction { get; set; }
}

public class TourDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<TourStep> Steps { get; set; } = [];
}
