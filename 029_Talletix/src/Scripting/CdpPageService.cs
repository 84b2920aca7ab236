using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talletix.Scripting;

/// <summary>
/// Page reads over the DevTools protocol: the rendered DOM, the source as the server sent it, and
/// a viewport screenshot.
/// </summary>
public sealed class CdpPageService
{
    /// <summary>The DOM as it stands now, scripts' changes included; null when the page has no document.</summary>
    public async Task<string?> GetRenderedDomAsync(CoreWebView2 webView)
    {
        var document = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync(
            "DOM.getDocument", "{\"depth\":0}"));
        var nodeId = document["root"]?.Value<int?>("nodeId");
        if (nodeId is null)
            return null;

        var outer = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync(
            "DOM.getOuterHTML", JsonConvert.SerializeObject(new { nodeId })));
        return outer.Value<string>("outerHTML");
    }

    /// <summary>
    /// The page's source before any script ran: the current URL fetched again from the page (so
    /// with its cookies) and returned as text. Null when the fetch fails.
    /// </summary>
    public async Task<string?> GetOriginalSourceAsync(CoreWebView2 webView)
    {
        var parameters = new
        {
            expression = "fetch(location.href, { credentials: 'include' }).then(r => r.text())",
            awaitPromise = true,
            returnByValue = true
        };
        var response = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync(
            "Runtime.evaluate", JsonConvert.SerializeObject(parameters)));
        if (response["exceptionDetails"] != null)
            return null;
        return response["result"]?.Value<string>("value");
    }

    /// <summary>A PNG of the visible viewport.</summary>
    public async Task<byte[]> CaptureViewportAsync(CoreWebView2 webView)
    {
        var response = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync(
            "Page.captureScreenshot", "{\"format\":\"png\"}"));
        var data = response.Value<string>("data")
            ?? throw new InvalidOperationException("Screenshot capture returned no data");
        return Convert.FromBase64String(data);
    }
}
