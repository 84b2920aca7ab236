/*
 * Gives scripts synchronous access to the active page by blocking on each ctx.Browser async call
 * with GetAwaiter().GetResult(), which rethrows the original exception and not an
 * AggregateException. Only the two profiling calls pass ctx.CancellationToken. Where an options
 * object is optional, null is replaced by a default-constructed one before the call.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.page: reading the active page: its address, markup, elements, profiles, script and text.</summary>
[ScriptNamespace("page", "The active page: URL, DOM, elements, profiles, page JavaScript and OCR.")]
public sealed class PageNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Reads through ctx.Browser, unlike NavNamespace.GetUrl, which asks the script executor.
    /// </summary>
    [Description("The active page's URL.")]
    public string getUrl() => ctx.Browser.GetUrlAsync().GetAwaiter().GetResult();

    [Description("The active page's DOM as HTML.")]
    public string getDom() => ctx.Browser.GetDomAsync().GetAwaiter().GetResult();

    [Description("The rendered page source (document.documentElement.outerHTML).")]
    public string getPageSource() => ctx.Browser.GetPageSourceAsync().GetAwaiter().GetResult();

    /// <summary>The browser's page scan returns every element it classifies; there are no filters.</summary>
    [Description("Every element the page scan classifies, with its metadata.")]
    public List<Dictionary<string, object>> getPageElements() => ctx.Browser.GetPageElementsAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Null options become new DocumentProfileOptions(), so every limit falls back to that type's
    /// defaults.
    /// </summary>
    [Description("Structural counts and digests of the document; options { browserTabId, maxNodes, maxDigestMaterialBytes }.")]
    public DocumentProfileResult profileDocument(DocumentProfileOptions? options = null) =>
        ctx.Browser.ProfileDocumentAsync(options ?? new DocumentProfileOptions(), ctx.CancellationToken).GetAwaiter().GetResult();

    [Description("A visual fingerprint of the page; options { browserTabId, expectedNavigationId, expectedViewportWidth, expectedViewportHeight, includeTiles }.")]
    public VisualProfileResult profileVisual(VisualProfileOptions? options = null) =>
        ctx.Browser.ProfileVisualAsync(options ?? new VisualProfileOptions(), ctx.CancellationToken).GetAwaiter().GetResult();

    /// <summary>
    /// A synchronous browser call, so nothing blocks here.
    /// </summary>
    [Description("Compares two visual profiles from profileVisual.")]
    public VisualProfileComparisonResult compareVisualProfiles(VisualProfileResult left, VisualProfileResult right) =>
        ctx.Browser.CompareVisualProfiles(left, right);

    /// <summary>
    /// A null result from the browser becomes "", so scripts cannot tell no result apart from an
    /// empty string.
    /// </summary>
    [Description("Runs JavaScript in the active page; returns its result as text (\"\" for none).")]
    public string executeJS(string script) => ctx.Browser.ExecuteJsAsync(script).GetAwaiter().GetResult() ?? "";

    [Description("Reads the text of the viewport or of the region { x, y, width, height }; options lang, browserTabId. Returns { text, confidence }.")]
    public Dictionary<string, object?> ocr(OcrOptions? options = null)
    {
        // Null options mean the default OcrOptions, which the description says reads the whole
        // viewport.
        var result = ctx.Browser.OcrAsync(options ?? new OcrOptions()).GetAwaiter().GetResult();
        // A null Text becomes "", and Confidence is cast to double for the script.
        return new Dictionary<string, object?> { ["text"] = result.Text ?? "", ["confidence"] = (double)result.Confidence };
    }
}
