namespace Talletix.Node;

/// <summary>
/// The startup workspace: opened at launch only when AutoOpen is set and Path is not empty.
/// </summary>
public sealed class NodeWorkspaceSettings
{
    public bool AutoOpen { get; set; }

    public string Path { get; set; } = string.Empty;
}
