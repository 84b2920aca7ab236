/*
 * Lets scripts capture the active tab by blocking on the browser's screenshot calls and returning
 * the string they yield, null included, unchanged.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.screenshot: captures of the active tab, in the browser's own format.</summary>
[ScriptNamespace("screenshot", "Screenshots of the active tab.")]
public sealed class ScreenshotNamespace(ScriptContext ctx)
{
    [Description("Captures the active tab's viewport.")]
    public string? screenshot() => ctx.Browser.ScreenshotAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Which element counts as the first match is left to ScreenshotElementAsync; the selector is
    /// passed through as given.
    /// </summary>
    [Description("Captures the first element matching the CSS selector.")]
    public string? screenshotElement(string selector) => ctx.Browser.ScreenshotElementAsync(selector).GetAwaiter().GetResult();

    [Description("Captures the whole page, beyond the viewport.")]
    public string? screenshotFullPage() => ctx.Browser.ScreenshotFullPageAsync().GetAwaiter().GetResult();
}
