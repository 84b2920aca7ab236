namespace Talletix.Services.RemoteView;

/// <summary>
/// One input message from a remote viewer, as it arrives on the stream in camelCase JSON.
/// Kind is "pointer", "wheel", "key" or "text". EventName is the DevTools event type
/// ("mousePressed", "mouseMoved", "mouseReleased" for pointers; "keyDown", "keyUp", "char" for
/// keys). Coordinates are CSS pixels of the page; Modifiers uses the DevTools bits (Alt=1,
/// Ctrl=2, Meta=4, Shift=8).
/// </summary>
public sealed class RemoteViewInputCommand
{
    public string Kind { get; init; } = "";
    public string EventName { get; init; } = "";
    public double? X { get; init; }
    public double? Y { get; init; }
    /// <summary>"none", "left", "middle", "right", "back" or "forward".</summary>
    public string? Button { get; init; }
    /// <summary>The held buttons as a bit mask (left=1, right=2, middle=4).</summary>
    public int? Buttons { get; init; }
    public int ClickCount { get; init; }
    public int Modifiers { get; init; }
    public double? DeltaX { get; init; }
    public double? DeltaY { get; init; }
    public string? Key { get; init; }
    public string? Code { get; init; }
    public string? Text { get; init; }
}
