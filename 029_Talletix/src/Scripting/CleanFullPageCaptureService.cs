using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Talletix.Scripting
{
    /// <summary>
    /// Clean full-page capture service that properly handles fixed/sticky elements.
    /// 
    /// Key differences from manual browser.captureScreenshot:
    /// 1. Hides fixed/sticky elements ONCE before capture sequence
    /// 2. Uses window pattern: [0,720], [720,1440], [1440,2160]... (last window clamped to the page bottom)
    /// 3. Direct viewport capture at each scroll position
    /// 4. Proper PNG stitching with sequential concatenation
    /// 
    /// The window math:
    ///   scrollPositions = [0, viewportHeight, viewportHeight*2, ...]
    ///   Each window from scrollY to scrollY+viewportHeight
    ///   Stitch by concatenating to build full-page PNG, trimming any overlap of the last window
    /// </summary>
    public class CleanFullPageCaptureService
    {
        private readonly int _maxHeight;

        /// <summary>
        /// maxHeight caps the captured page height in CSS pixels. Taller pages are cut off at that
        /// height and flagged WasTruncated.
        /// </summary>
        public CleanFullPageCaptureService(int maxHeight = 20000)
        {
            _maxHeight = maxHeight;
        }

        /// <summary>
        /// Capture full page with proper sticky element handling.
        /// </summary>
        /// <param name="webView">WebView2 core instance</param>
        /// <param name="ct">Cancellation token</param>
        /// <param name="deviceScaleFactor">DPI multiplier (1 for normal, 2+ for retina-style)</param>
        /// <param name="scrollDelayMs">Wait time after each scroll for content to load</param>
        /// <param name="progress">Progress reporter for status updates</param>
        /// <param name="nukeElements">
        ///     If true, REMOVES fixed/sticky elements from DOM instead of hiding.
        ///     This catches fixed elements that CSS overrides with !important,
        ///     which style.setProperty() cannot override.
        /// </param>
        public async Task<FullPageCaptureResult> CaptureFullPageAsync(
            CoreWebView2 webView,
            CancellationToken ct,
            int deviceScaleFactor = 1,
            int scrollDelayMs = 500,
            IProgress<string>? progress = null,
            bool nukeElements = false)
        {
            // Every path returns this same object. Cancellation sets WasCancelled, an exception
            // sets Error, and Success stays false unless stitching completes.
            var result = new FullPageCaptureResult();
            
            try
            {
                // Step 1: Get document dimensions
                progress?.Report("Measuring page...");
                // Measured here for the viewport, and again after sticky elements are hidden or
                // removed, since that can shorten the page.
                var dims = await GetDocumentDimensions(webView);

                result.OriginalViewportWidth = dims.ViewportWidth;
                result.OriginalViewportHeight = dims.ViewportHeight;

                ScrollPosition? originalScroll = null;

                // The finally below runs on success, on the cancellation return and on exceptions,
                // so emulation, scroll and sticky elements are put back. If one restore step
                // throws, the later ones are skipped and the exception reaches the outer catch.
                try
                {
                    // Step 2: Handle fixed/sticky elements ONCE
                    // Option A: Hide them (works for most cases)
                    // Option B: Nuke them (catches !important overrides, but loses frames)
                    if (nukeElements)
                    {
                        progress?.Report("Removing sticky elements from DOM...");
                        await NukeStickyElements(webView);
                    }
                    else
                    {
                        progress?.Report("Hiding sticky elements...");
                        await HideStickyElements(webView);
                    }

                    dims = await GetDocumentDimensions(webView);

                    // Step 3: Calculate capture dimensions
                    int captureHeight = Math.Min(dims.ScrollHeight, _maxHeight);
                    // Example: a 30000px page with the default cap gives captureHeight 20000 and
                    // WasTruncated true.
                    if (dims.ScrollHeight > _maxHeight)
                    {
                        result.WasTruncated = true;
                    }

                    // Step 4: Preserve original scroll position
                    originalScroll = await GetScrollPosition(webView);

                    // Step 5: Apply DPI scaling
                    if (deviceScaleFactor >= 1)
                    {
                        progress?.Report($"Applying {deviceScaleFactor}x DPI emulation...");
                        // Emulation keeps the CSS viewport size but multiplies device pixels, so each
                        // screenshot is deviceScaleFactor times wider and taller than the viewport.
                        // Stitching scales its overlap by the same factor.
                        await ApplyEmulation(webView, dims.ViewportWidth, dims.ViewportHeight, deviceScaleFactor);
                    }

                    // Step 6: Window capture
                    var captures = new List<byte[]>();
                    var scrollPositions = new List<int>();

                    // Calculate scroll positions: 0, H, 2H, ... ensuring last capture reaches the capture bottom
                    int step = dims.ViewportHeight;
                    // This is the last scroll position that still keeps a full viewport inside
                    // captureHeight. It is zero when the page fits one viewport.
                    int maxScroll = Math.Max(0, captureHeight - dims.ViewportHeight);
                    
                    // Example: captureHeight 2000 and viewport 720 give maxScroll 1280 and
                    // positions 0, 720, 1280. The last step is clamped, so its window shares 160
                    // rows with the one before.
                    int currentScroll = 0;
                    while (currentScroll <= maxScroll)
                    {
                        scrollPositions.Add(currentScroll);
                        // The clamp below can land on maxScroll exactly. Without this break the
                        // loop would keep adding maxScroll forever.
                        if (currentScroll == maxScroll) break;
                        currentScroll = Math.Min(currentScroll + step, maxScroll);
                    }

                    result.CaptureSteps = scrollPositions.Count;

                    // Capture viewport at each position
                    for (int i = 0; i < scrollPositions.Count && !ct.IsCancellationRequested; i++)
                    {
                        progress?.Report($"Capturing section {i + 1}/{scrollPositions.Count}...");
                        
                        await ScrollTo(webView, 0, scrollPositions[i]);
                        // Task.Delay throws if cancellation comes during the wait. That exception
                        // is caught below and recorded as Error.
                        await Task.Delay(scrollDelayMs, ct);  // Let content settle

                        var captureData = await CaptureViewport(webView);
                        captures.Add(captureData);
                    }

                    // A cancellation seen between captures leaves a partial list. Nothing is
                    // stitched, and the finally still restores the page.
                    if (ct.IsCancellationRequested)
                    {
                        result.WasCancelled = true;
                        return result;
                    }

                    // Step 7: Stitch captures into single PNG
                    progress?.Report("Stitching captures...");
                    result.ImageData = StitchImages(captures, scrollPositions, dims.ViewportHeight, deviceScaleFactor);
                    // Dimensions are reported in device pixels. Example: 1280x20000 CSS pixels at
                    // factor 2 gives 2560x40000.
                    result.CapturedWidth = dims.ViewportWidth * deviceScaleFactor;
                    result.CapturedHeight = captureHeight * deviceScaleFactor;
                    result.Success = true;

                    // Save individual frames & stitched result for debugging
                    string debugDir = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "Talletix_CleanCapture");
                    System.IO.Directory.CreateDirectory(debugDir);
                    for (int bi = 0; bi < captures.Count; bi++)
                    {
                        System.IO.File.WriteAllBytes(
                            System.IO.Path.Combine(debugDir, $"frame_{bi}_scrollY{scrollPositions[bi]}.png"),
                            captures[bi]);
                    }
                    if (result.ImageData != null)
                        System.IO.File.WriteAllBytes(
                            System.IO.Path.Combine(debugDir, "stitched_result.png"), result.ImageData);
                }
                finally
                {
                    // Step 8: ALWAYS restore state
                    progress?.Report("Restoring view...");
                    
                    if (deviceScaleFactor >= 1)
                    {
                        await ClearEmulation(webView);
                    }

                    if (originalScroll != null)
                    {
                        await ScrollTo(webView, originalScroll.X, originalScroll.Y);
                    }

                    if (nukeElements)
                    {
                        await RestoreNukedElements(webView);
                    }
                    else
                    {
                        await RestoreStickyElements(webView);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Stitch captured screenshots using the window pattern.
        /// 
        /// For a 720px viewport:
        ///   Window 0: [0, 720]     → content from 0-720
        ///   Window 1: [720, 1440]  → content from 720-1440
        ///   Window 2: [1440, 2160] → content from 1440-2160
        /// 
        /// Stitching: concatenate heights sequentially, trimming from the top of a
        /// window whatever it shares with the previous one (the clamped last window).
        ///   Result height = sum of captured regions = continuous from 0 to end
        /// </summary>
        internal byte[] StitchImages(
            List<byte[]> captures,
            List<int> scrollPositions,
            int viewportHeight,
            int deviceScaleFactor)
        {
            // No frames gives an empty array. A single frame means the page fits one viewport, so
            // it is returned undecoded.
            if (captures.Count == 0) return Array.Empty<byte>();
            if (captures.Count == 1) return captures[0];

            // Decode bitmaps and calculate actual stitch positions
            var bitmaps = new List<(BitmapSource bitmap, int srcY, int visibleHeight)>();

            for (int i = 0; i < captures.Count; i++)
            {
                var bitmap = DecodeImage(captures[i]);
                
                // First capture is used whole; later captures skip the rows
                // already covered by the previous window
                int srcY = 0;

                if (i > 0)
                {
                    // These are the rows at the top of this frame that the previous frame already
                    // drew. Example: positions 720 then 1280 with a 720 viewport give (720 - 560)
                    // * 1 = 160 rows skipped, or 320 at factor 2. Full steps give zero.
                    int scrollDiff = scrollPositions[i] - scrollPositions[i - 1];
                    int bottomOverlap = (viewportHeight - scrollDiff) * deviceScaleFactor;
                    srcY = Math.Max(0, bottomOverlap);
                }

                int visibleHeight = bitmap.PixelHeight - srcY;
                // A frame fully covered by the previous one adds nothing and is dropped.
                if (visibleHeight > 0)
                {
                    bitmaps.Add((bitmap, srcY, visibleHeight));
                }
            }

            if (bitmaps.Count == 0) return Array.Empty<byte>();

            // Calculate dimensions
            int imageWidth = bitmaps[0].bitmap.PixelWidth;
            // Example: 720 + 720 + 560 = 2000 rows for the three windows above.
            int totalHeight = bitmaps.Sum(b => b.visibleHeight);

            // Draw combined image
            var drawingVisual = new DrawingVisual();
            // Coordinates here are pixels. They equal drawing units only because the target below
            // is created at 96 DPI.
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                int currentY = 0;
                foreach (var (bitmap, srcY, visibleHeight) in bitmaps)
                {
                    int copyWidth = Math.Min(imageWidth, bitmap.PixelWidth);
                    int actualSrcY = Math.Min(srcY, bitmap.PixelHeight);
                    int actualVisHeight = Math.Min(visibleHeight, bitmap.PixelHeight - actualSrcY);

                    if (copyWidth <= 0 || actualVisHeight <= 0) continue;

                    var cropped = new CroppedBitmap(bitmap, new Int32Rect(
                        0, actualSrcY, copyWidth, actualVisHeight));
                    drawingContext.DrawImage(cropped, new Rect(0, currentY, copyWidth, actualVisHeight));
                    currentY += actualVisHeight;
                }
            }

            // Render to bitmap
            var combinedBitmap = new RenderTargetBitmap(
                imageWidth, totalHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            combinedBitmap.Render(drawingVisual);

            // Encode to PNG
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(combinedBitmap));

            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }

        private static BitmapSource DecodeImage(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad decodes the whole frame now, so the bitmap stays usable after the stream is
            // disposed on return.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            return decoder.Frames[0];
        }

        /// <summary>
        /// Hide fixed/sticky elements via style manipulation.
        /// Saves original values to window.__stickyHidden for restoration.
        /// </summary>
        private async Task<int> HideStickyElements(CoreWebView2 webView)
        {
            // Only the inline display value is saved, so restoring puts back the element's own
            // style attribute, and an empty string removes the override. Elements whose computed
            // display is already none are left out of the list and never touched.
            const string script = @"(function() {
                const hidden = [];
                document.querySelectorAll('*').forEach(el => {
                    const style = getComputedStyle(el);
                    const pos = style.position;
                    if (pos === 'fixed' || pos === 'sticky') {
                        if (style.display === 'none') return;
                        hidden.push({ el, display: el.style.display, visibility: el.style.visibility });
                        el.style.setProperty('display', 'none', 'important');
                    }
                });
                window.__stickyHidden = hidden;
                return hidden.length;
            })()";

            var result = await webView.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the result as JSON. A number comes back as its digits,
            // and anything else counts as zero.
            return int.TryParse(result, out var count) ? count : 0;
        }

        /// <summary>
        /// Restore fixed/sticky elements from window.__stickyHidden.
        /// </summary>
        private async Task RestoreStickyElements(CoreWebView2 webView)
        {
            // Deleting the saved list makes a second restore call do nothing.
            const string script = @"(function() {
                if (window.__stickyHidden) {
                    window.__stickyHidden.forEach(item => {
                        item.el.style.display = item.display;
                        item.el.style.visibility = item.visibility;
                    });
                    delete window.__stickyHidden;
                }
            })()";

            await webView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// REMOVE fixed/sticky elements from DOM entirely.
        /// Use this if elements still show with style.display='none' because
        /// the site CSS overrides with !important.
        /// 
        /// Saves original DOM nodes for restoration.
        /// </summary>
        private async Task<int> NukeStickyElements(CoreWebView2 webView)
        {
            // The element list is taken before any removal. A fixed element inside another removed
            // one is therefore also detached, from its already detached parent.
            const string script = @"(function() {
                const nuked = [];
                document.querySelectorAll('*').forEach(el => {
                    const style = getComputedStyle(el);
                    const pos = style.position;
                    if (pos === 'fixed' || pos === 'sticky') {
                        if (!el.parentNode) return;
                        nuked.push({ el, parent: el.parentNode, nextSibling: el.nextSibling });
                        el.parentNode.removeChild(el);
                    }
                });
                window.__stickyNuked = nuked;
                return nuked.length;
            })()";

            var result = await webView.ExecuteScriptAsync(script);
            return int.TryParse(result, out var count) ? count : 0;
        }

        /// <summary>
        /// Restore removed fixed/sticky elements from saved references.
        /// </summary>
        private async Task RestoreNukedElements(CoreWebView2 webView)
        {
            // Reversed order puts later-removed nodes back first. Example: siblings A then B are
            // both removed, and A is saved with nextSibling B. B must be back in the parent before
            // A is inserted before it, or insertBefore fails.
            const string script = @"(function() {
                if (window.__stickyNuked) {
                    window.__stickyNuked.reverse().forEach(item => {
                        if (item.nextSibling) {
                            item.parent.insertBefore(item.el, item.nextSibling);
                        } else {
                            item.parent.appendChild(item.el);
                        }
                    });
                    delete window.__stickyNuked;
                }
            })()";

            await webView.ExecuteScriptAsync(script);
        }

        private async Task<DocumentDimensions> GetDocumentDimensions(CoreWebView2 webView)
        {
            // The larger of the body and documentElement values is taken, since either one can
            // report the full size depending on the page's layout.
            const string script = @"JSON.stringify({
                scrollWidth: Math.max(document.body.scrollWidth, document.documentElement.scrollWidth),
                scrollHeight: Math.max(document.body.scrollHeight, document.documentElement.scrollHeight),
                viewportWidth: window.innerWidth,
                viewportHeight: window.innerHeight
            })";

            var result = await webView.ExecuteScriptAsync(script);
            // The script returns a string, which ExecuteScriptAsync hands back JSON-encoded, so it
            // is decoded twice: first to the string, then to the object. Property names match
            // case-insensitively.
            return JsonConvert.DeserializeObject<DocumentDimensions>(
                JsonConvert.DeserializeObject<string>(result)!);
        }

        private async Task<ScrollPosition> GetScrollPosition(CoreWebView2 webView)
        {
            const string script = "JSON.stringify({ x: Math.round(window.scrollX), y: Math.round(window.scrollY) })";
            var result = await webView.ExecuteScriptAsync(script);
            return JsonConvert.DeserializeObject<ScrollPosition>(
                JsonConvert.DeserializeObject<string>(result)!);
        }

        private async Task ScrollTo(CoreWebView2 webView, int x, int y)
        {
            // Use window.scrollTo to force position even on pages with scroll restoration
            await webView.ExecuteScriptAsync($"window.scrollTo({x}, {y})");
        }

        private async Task<byte[]> CaptureViewport(CoreWebView2 webView)
        {
            // Page.captureScreenshot without a clip captures only the visible viewport, returned
            // as base64 in the data field.
            dynamic response = JsonConvert.DeserializeObject<dynamic>(
                await webView.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{ \"format\": \"png\" }"));

            string base64 = response?.data ?? throw new InvalidOperationException("Screenshot capture returned no data");
            return Convert.FromBase64String(base64);
        }

        private async Task ApplyEmulation(CoreWebView2 webView, int width, int height, int scale)
        {
            var metrics = $"{{ \"width\": {width}, \"height\": {height}, \"deviceScaleFactor\": {scale}, \"mobile\": false }}";

            await webView.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", metrics);
        }

        private async Task ClearEmulation(CoreWebView2 webView)
        {
            await webView.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}");
        }

        private class DocumentDimensions
        {
            public int ScrollWidth { get; set; }
            public int ScrollHeight { get; set; }
            public int ViewportWidth { get; set; }
            public int ViewportHeight { get; set; }
        }

        private class ScrollPosition
        {
            public int X { get; set; }
            public int Y { get; set; }
        }
    }
}
