namespace Talletix;

/// <summary>
/// A browser tab as the workspace state saves it, to be reopened by BrowserTabManager.RestoreTabsAsync.
/// ViewportName is null for the native viewport; the size is kept for presets not in the common list.
/// </summary>
public sealed class BrowserTabState
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    public string? ViewportName { get; set; }
    public int ViewportWidth { get; set; }
    public int ViewportHeight { get; set; }
    public bool IsActive { get; set; }
    public int DocumentPaneIndex { get; set; }
}
