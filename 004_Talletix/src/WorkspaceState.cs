using System.Text.Json;

namespace Talletix;

/// <summary>
/// One element of a saved docking layout. Type names the AvalonDock element ("LayoutPanel",
/// "LayoutAnchorablePane", "LayoutAnchorable", ...); sizes are GridLength strings such as "300" or "2*".
/// </summary>
public class LayoutNode
{
    public string Type { get; set; } = "";
    public string? ContentId { get; set; }
    public string? Title { get; set; }
    public string? Orientation { get; set; }
    public string DockWidth { get; set; } = "";
    public string DockHeight { get; set; } = "";
    public double FloatingWidth { get; set; }
    public double FloatingHeight { get; set; }
    public double FloatingLeft { get; set; }
    public double FloatingTop { get; set; }
    public bool IsSelected { get; set; }
    public double AutoHideMinWidth { get; set; }
    public double AutoHideMinHeight { get; set; }
    public List<LayoutNode> Children { get; set; } = [];
}

public class FloatingWindowNode
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    public List<LayoutNode> Children { get; set; } = [];
}

/// <summary>An open script editor tab, reopened on the next start.</summary>
public class ScriptTabState
{
    public string FilePath { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>What the main window restores on start: the docking layout, browser tabs and script tabs.</summary>
public class WorkspaceState
{
    public int Version { get; set; } = 1;
    public LayoutNode? RootPanel { get; set; }
    public List<FloatingWindowNode> FloatingWindows { get; set; } = [];
    public List<LayoutNode> Hidden { get; set; } = [];
    public List<LayoutNode> LeftSide { get; set; } = [];
    public List<LayoutNode> RightSide { get; set; } = [];
    public List<LayoutNode> TopSide { get; set; } = [];
    public List<LayoutNode> BottomSide { get; set; } = [];
    public List<BrowserTabState> Tabs { get; set; } = [];
    public List<ScriptTabState> ScriptTabs { get; set; } = [];
}

/// <summary>Keeps the WorkspaceState in workspace-state.json under the app's data folder.</summary>
public static class WorkspaceManager
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string StatePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talletix", "workspace-state.json");

    public static void Save(WorkspaceState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        // Written beside the file first, so a crash mid-write keeps the previous state.
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, StatePath, overwrite: true);
    }

    /// <summary>The saved state, or null when there is none or it cannot be read.</summary>
    public static WorkspaceState? Load()
    {
        try
        {
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(StatePath), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
