namespace Talletix;

/// <summary>
/// One document pane of the current layout and the ids of the documents it holds, in order.
/// </summary>
public sealed class PaneInfo
{
    public int Index { get; set; }
    public List<string> DocumentIds { get; } = new();
}
