using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace Talletix.Scripting;

/// <summary>
/// Plain full-page capture: one Page.captureScreenshot beyond the viewport, clipped to the page's
/// content size. Fixed and sticky elements stay where the page draws them; CleanFullPageCaptureService
/// is the variant that hides them.
/// </summary>
public sealed class FullPageCaptureService
{
    private readonly int _maxHeight;

    /// <summary>Pages taller than maxHeight CSS pixels are cut there and flagged WasTruncated.</summary>
    public FullPageCaptureService(int maxHeight = 20000)
    {
        _maxHeight = maxHeight;
    }

    public async Task<FullPageCaptureResult> CaptureFullPageAsync(
        CoreWebView2 webView,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        var result = new FullPageCaptureResult();
        try
        {
            progress?.Report("Measuring page...");
            var metrics = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}"));
            // cssContentSize is the CSS-pixel size on current Chromium; contentSize is the older name.
            var content = metrics["cssContentSize"] ?? metrics["contentSize"];
            var viewport = metrics["cssLayoutViewport"] ?? metrics["layoutViewport"];
            var width = (int)Math.Ceiling(content?.Value<double>("width") ?? 0);
            var height = (int)Math.Ceiling(content?.Value<double>("height") ?? 0);
            result.OriginalViewportWidth = viewport?.Value<int>("clientWidth") ?? 0;
            result.OriginalViewportHeight = viewport?.Value<int>("clientHeight") ?? 0;
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("The page reported no content size.");

            if (height > _maxHeight)
            {
                height = _maxHeight;
                result.WasTruncated = true;
            }

            ct.ThrowIfCancellationRequested();
            progress?.Report("Capturing full page...");
            var parameters = new JObject
            {
                ["format"] = "png",
                ["captureBeyondViewport"] = true,
                ["clip"] = new JObject { ["x"] = 0, ["y"] = 0, ["width"] = width, ["height"] = height, ["scale"] = 1 }
            };
            var response = JObject.Parse(await webView.CallDevToolsProtocolMethodAsync(
                "Page.captureScreenshot", parameters.ToString(Newtonsoft.Json.Formatting.None)));
            var data = response.Value<string>("data") ?? throw new InvalidOperationException("Screenshot capture returned no data");

            result.ImageData = Convert.FromBase64String(data);
            result.CaptureSteps = 1;
            result.CapturedWidth = width;
            result.CapturedHeight = height;
            result.Success = true;
            progress?.Report("Capture complete");
        }
        catch (OperationCanceledException)
        {
            result.WasCancelled = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }

        return result;
    }
}
