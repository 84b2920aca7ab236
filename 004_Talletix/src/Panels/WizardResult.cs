using Talletix.Models;

namespace Talletix.Panels;

/// <summary>What the first-run wizard chose: the goals and the panes to show or hide for them.</summary>
public class WizardResult
{
    public bool WasCompleted { get; init; }
    public UserGoals Goals { get; init; }
    public IReadOnlyList<string> PanesToShow { get; init; } = [];
    public IReadOnlyList<string> PanesToHide { get; init; } = [];
}
