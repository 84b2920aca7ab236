using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.viewport: the size a tab's page is laid out at.</summary>
[ScriptNamespace("viewport", "The viewport size or device preset of a tab.")]
public sealed class ViewportNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Options: tabId (or browserTabId) and preset, or width and height. A preset takes precedence over
    /// dimensions; width and height must both be given; with neither the viewport resets to "Native".
    /// </summary>
    [Description("Sets a tab's viewport from { tabId, preset } or { tabId, width, height }; with neither, back to Native.")]
    public void setViewport(Dictionary<string, object?>? options = null)
    {
        var tabId = options?.GetValueOrDefault("tabId") as string ?? options?.GetValueOrDefault("browserTabId") as string;
        var preset = options?.GetValueOrDefault("preset") as string;
        var width = options?.GetValueOrDefault("width") as double?;
        var height = options?.GetValueOrDefault("height") as double?;
        if (!string.IsNullOrEmpty(preset))
            ctx.TabManager!.SetViewportByName(tabId!, preset);
        else if (width.HasValue && height.HasValue)
            ctx.TabManager!.SetViewportByDimensions(tabId!, (int)width.Value, (int)height.Value);
        else
            ctx.TabManager!.SetViewportByName(tabId!, "Native");
    }

    [Description("The viewport of the tab in { tabId } (else the active tab), or null.")]
    public BrowserViewportInfo? getViewport(Dictionary<string, object?>? options = null)
    {
        var tabId = options?.GetValueOrDefault("tabId") as string ?? ctx.TabManager!.ActiveTabId;
        return tabId == null ? null : ctx.TabManager!.GetViewport(tabId);
    }

    [Description("The names of the viewport presets.")]
    public string[] getViewportPresets() => new Talletix.Services.ViewportRuntimeService().GetPresetNames();
}
