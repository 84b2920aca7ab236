/*
 * Immutable feature switches for a browser surface, with two presets: Complete enables both the
 * inspector and the DevTools button, and Node enables only the button.
 */
namespace Talletix;

public sealed record BrowserSurfaceFeatureOptions
{
    public static BrowserSurfaceFeatureOptions Complete { get; } =
        new()
        {
            InspectorEnabled = true,
            DevToolsButtonEnabled = true
        };

    public static BrowserSurfaceFeatureOptions Node { get; } =
        new()
        {
            InspectorEnabled = false,
            DevToolsButtonEnabled = true
        };

    public bool InspectorEnabled { get; init; }

    public bool DevToolsButtonEnabled { get; init; }
}
