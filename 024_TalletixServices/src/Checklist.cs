using Talletix.Models;

namespace Talletix.Services;

/// <summary>An onboarding checklist: its items and the user goal it is shown for.</summary>
public class Checklist
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// None shows the checklist for any goals.
    /// </summary>
    public UserGoals RequiredGoal { get; set; } = UserGoals.None;
    public List<ChecklistItem> Items { get; set; } = [];
}
