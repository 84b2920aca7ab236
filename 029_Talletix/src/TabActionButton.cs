namespace Talletix;

/// <summary>
/// A button shown in a tab's action bar. A button with a Script runs that workspace script (found
/// relative to WorkflowBasePath) when clicked; one without runs OnClick. OwnerTaskId names the
/// script task that put the button there, so its buttons can go when the task ends.
/// </summary>
public sealed class TabActionButton
{
    public string Label { get; set; } = "";
    /// <summary>A WPF color string such as "#2E7D32" or "Green"; null gives the default gray.</summary>
    public string? Color { get; set; }
    public string? Script { get; set; }
    public string? WorkflowBasePath { get; set; }
    public string? OwnerTaskId { get; set; }
    /// <summary>The payload a Script button hands its script as the worker item.</summary>
    public Dictionary<string, object?>? Data { get; set; }
    public Action? OnClick { get; set; }
}
