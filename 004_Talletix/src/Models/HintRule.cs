namespace Talletix.Models;

/// <summary>
/// A contextual tip: what the card says, where it points, and how often it may appear. Shown
/// only through HintService.TriggerHint.
/// </summary>
public class HintRule
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? TargetContentId { get; set; }
    public string? TargetElementName { get; set; }
    public string? ActionLabel { get; set; }
    public Action? OnAction { get; set; }
    /// <summary>How many times the hint may be shown in all; zero or less never shows it.</summary>
    public int MaxShows { get; set; } = 1;
    /// <summary>Least time between two showings of this hint; null for none.</summary>
    public TimeSpan? Cooldown { get; set; }
}
