using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Threading;
using Talletix.Data;

namespace Talletix.Scripting
{
    /// <summary>
    /// Implements the sliding window extraction with overlap algorithm.
    /// </summary>
    /// <remarks>
    /// This service handles the complex process of extracting content from web pages
    /// that might exceed the VLM's context window by:
    /// 1. Preprocessing the DOM to remove sticky/fixed elements
    /// 2. Capturing full-page screenshots with overlapping segments
    /// 3. Processing each segment through the VLM with its extraction prompt
    /// 4. Merging results and removing duplicates from overlapping regions
    /// 
    /// The overlap ensures that content at segment boundaries is not missed.
    /// </remarks>
    /// <summary>
    /// Service for extracting data from web pages using VLM-driven sliding window approach.
    /// This implementation uses a callback pattern that gives the caller full control
    /// over how each frame is processed (e.g., model management, token streaming).
    /// </summary>
    public class VlmExtractionService
    {
        private readonly double _overlapFraction;

        /// <summary>
        /// Initializes a new VlmExtractionService with the specified overlap fraction.
        /// </summary>
        /// <param name="overlapFraction">
        /// Fraction of viewport height to overlap between segments (0.0 to 1.0).
        /// Default is 0.3 (30% overlap).
        /// </param>
        public VlmExtractionService(double overlapFraction = 0.3)
        {
            _overlapFraction = overlapFraction;
        }

        /// <summary>
        /// Result from processing a single frame through the VLM.
        /// </summary>
        public class FrameExtractionResult
        {
            /// <summary>
            /// Gets or sets the list of extracted items from the frame.
            /// </summary>
            public List<ExtractedItem> Items { get; set; }
            
            /// <summary>
            /// Gets or sets the markdown-formatted prose content from the frame.
            /// </summary>
            public string Markdown { get; set; }
        }

        /// <summary>
        /// Result from a chunked extraction operation.
        /// </summary>
        public class ChunkedExtractionResult
        {
            /// <summary>
            /// Gets or sets the combined list of extracted items after deduplication.
            /// </summary>
            public List<ExtractedItem> Items { get; set; } = new List<ExtractedItem>();
            
            /// <summary>
            /// Gets or sets the combined markdown content from all frames.
            /// </summary>
            public string Markdown { get; set; }
        }

        /// <summary>
        /// Extracts data using the sliding window approach with a callback for frame processing.
        /// </summary>
        /// <param name="webView">The WebView2 control to capture from.</param>
        /// <param name="extractFrame">
        /// Callback function that processes each frame. Receives frame bytes, frame number,
        /// and total frames, returns the extraction result.
        /// </param>
        /// <param name="ct">Cancellation token for the operation.</param>
        /// <param name="progress">Optional progress reporter for UI updates.</param>
        /// <param name="onToken">Optional callback for streaming tokens to UI.</param>
        /// <param name="onFrameCaptured">Optional callback called after each frame is captured (for preview rendering).</param>
        /// <param name="scrollDelayMs">Delay in milliseconds after scrolling before capturing (default: 300).</param>
        /// <returns>Combined extraction result from all frames.</returns>
        public async Task<ChunkedExtractionResult> ExtractWithCallbackAsync(
            CoreWebView2 webView,
            Func<byte[], int, int, Task<FrameExtractionResult>> extractFrame,
            CancellationToken ct,
            IProgress<string> progress = null,
            Action<string> onToken = null,
            Action<int, byte[]> onFrameCaptured = null,
            int scrollDelayMs = 300)
        {
            var allItems = new List<ExtractedItem>();
            var markdownBuilder = new StringBuilder();

            // Step 1: Measure document dimensions
            progress?.Report("Measuring page...");
            var dimensions = await GetDocumentDimensions(webView);

            // Step 2: Save original scroll position
            var originalScroll = await GetScrollPosition(webView);

            // Step 3: Nuke sticky/fixed elements (store them for restoration later)
            progress?.Report("Removing sticky elements...");
            await NukeStickyElements(webView);

            // Step 4: Calculate scroll positions
            int step = (int)(dimensions.ViewportHeight * (1 - _overlapFraction));
            // Fixed and sticky elements are removed before measuring overlaps, so each slice shows
            // only scrolled content. Without this, a pinned header would appear in every frame and
            // produce repeated items.
            var scrollPositions = CalculateScrollPositions(dimensions.ScrollHeight, dimensions.ViewportHeight, step);

            // Step 5: Capture all frames first
            var capturedFrames = new List<(int FrameNumber, byte[] ImageBytes)>();
            
            // All frames are captured before any VLM call, so the page is modified only for the
            // short capture window and not while slow model calls run.
            try
            {
                for (int i = 0; i < scrollPositions.Count && !ct.IsCancellationRequested; i++)
                {
                    progress?.Report($"Capturing frame {i + 1}/{scrollPositions.Count}...");

                    // Scroll to position
                    await ScrollTo(webView, 0, scrollPositions[i]);
                    // The delay lets the page repaint and load lazy content after scrolling.
                    // Cancelling during the delay throws, and the finally block still restores the
                    // page.
                    await Task.Delay(scrollDelayMs, ct);

                    // Capture viewport
                    var imageBytes = await CaptureViewport(webView);
                    capturedFrames.Add((i + 1, imageBytes));
                    
                    // Notify that frame was captured (for preview)
                    onFrameCaptured?.Invoke(i + 1, imageBytes);
                }
            }
            finally
            {
                // Step 6: Restore sticky elements and scroll position (always do this)
                progress?.Report("Restoring view...");
                // Restore runs in finally, so the page gets its pinned elements and scroll
                // position back even on cancellation or a capture failure. Elements go back before
                // the scroll so the restored layout matches the saved offsets.
                await RestoreNukedElements(webView);
                await ScrollTo(webView, originalScroll.X, originalScroll.Y);
            }

            // Cancellation during capture returns an empty result instead of processing a partial
            // set of frames.
            if (ct.IsCancellationRequested)
            {
                return new ChunkedExtractionResult();
            }

            // Step 7: Process each captured frame through VLM
            int totalFrames = capturedFrames.Count;
            for (int i = 0; i < totalFrames && !ct.IsCancellationRequested; i++)
            {
                var (frameNumber, imageBytes) = capturedFrames[i];

                progress?.Report($"Extracting frame {frameNumber}/{totalFrames}...");

                // A failure on one frame is swallowed, so its items and markdown are simply left
                // out and later frames still run.
                try
                {
                    // Emit frame marker for streaming
                    onToken?.Invoke($"\n--- Frame {frameNumber}/{totalFrames} ---\n");

                    // Process frame through callback
                    var result = await extractFrame(imageBytes, frameNumber, totalFrames);

                    // Collect results
                    if (result.Items != null)
                    {
                        allItems.AddRange(result.Items);
                    }

                    if (!string.IsNullOrEmpty(result.Markdown))
                    {
                        // Frame markdown sections are joined with a horizontal-rule separator, and
                        // none is added before the first one.
                        if (markdownBuilder.Length > 0)
                            markdownBuilder.AppendLine("\n---\n");
                        markdownBuilder.Append(result.Markdown);
                    }
                }
                catch (Exception)
                {
                    // Continue with next frame on error
                }
            }

            // Cancellation during extraction returns what was collected so far without
            // deduplication, so overlap duplicates may remain.
            if (ct.IsCancellationRequested)
            {
                progress?.Report("Extraction cancelled");
                return new ChunkedExtractionResult 
                { 
                    Items = allItems, 
                    Markdown = markdownBuilder.Length > 0 ? markdownBuilder.ToString() : null
                };
            }

            // Step 8: Deduplicate results
            progress?.Report("Deduplicating results...");
            var deduplicatedItems = DeduplicateItems(allItems);

            return new ChunkedExtractionResult
            {
                Items = deduplicatedItems,
                Markdown = markdownBuilder.Length > 0 ? markdownBuilder.ToString() : null
            };
        }

        #region Deduplication
        /// <summary>
        /// Items are kept in first-seen order, so the copy from the earliest frame wins. Items with
        /// no usable key are always kept, because there is nothing to compare them on.
        /// </summary>
        private List<ExtractedItem> DeduplicateItems(List<ExtractedItem> items)
        {
            if (items.Count == 0)
                return items;

            // Keys compare case-insensitively, which matches the lowercasing in NormalizeForDedup.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<ExtractedItem>();

            foreach (var item in items)
            {
                // Create a key from the title or first field value
                var key = NormalizeForDedup(item.Title ?? item.Text ?? "");
                // Title, then Text, then the first field value are tried as the key. A
                // whitespace-only title falls through to the field value, but an
                // empty-after-normalizing Text does not fall back to Title.
                if (string.IsNullOrWhiteSpace(key))
                {
                    // Use first field value as key
                    key = item.Fields.Count > 0 
                        ? NormalizeForDedup(item.Fields.First().Value?.ToString() ?? "")
                        : "";
                }

                if (string.IsNullOrWhiteSpace(key))
                {
                    // Can't deduplicate, include it
                    unique.Add(item);
                    continue;
                }

                if (seen.Add(key))
                {
                    unique.Add(item);
                }
            }

            return unique;
        }

        /// <summary>
        /// Punctuation is stripped and whitespace runs collapse, so "Hello,  World!" and "hello
        /// world" give the same key "hello world". Only the first 100 characters are used, so long
        /// texts that share a prefix merge.
        /// </summary>
        private static string NormalizeForDedup(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // Remove extra whitespace, lowercase, take first 100 chars for key
            var normalized = Regex.Replace(text.ToLowerInvariant().Trim(), @"[^\w\s]", "");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            
            return normalized.Length > 100 ? normalized.Substring(0, 100) : normalized;
        }
        #endregion

        #region DOM Preprocessing (Nuke & Restore)

        private List<int> CalculateScrollPositions(int scrollHeight, int viewportHeight, int scrollStep)
        {
            var positions = new List<int>();

            // A page no taller than the viewport needs a single frame at the top.
            if (scrollHeight <= viewportHeight)
            {
                positions.Add(0);
                return positions;
            }

            int maxScroll = scrollHeight - viewportHeight;

            positions.Add(0);

            int currentY = scrollStep;
            // A zero or negative step (overlap fraction of 1.0 or more) skips the loop, leaving
            // only the top and bottom frames. Example: viewport 1000, overlap 0.3 gives step 700;
            // scroll height 2500 gives maxScroll 1500 and positions 0, 700, 1400, 1500.
            while (scrollStep > 0 && currentY < maxScroll)
            {
                positions.Add(currentY);
                currentY += scrollStep;
            }

            // The last slice is pinned to maxScroll so the page bottom is always captured, even
            // when the step leaves a short remainder. The check avoids adding the same position
            // twice.
            if (positions.Last() != maxScroll)
            {
                positions.Add(maxScroll);
            }

            return positions;
        }

        /// <summary>
        /// Each removed element is stored with its parent and next sibling on window.__stickyNuked,
        /// so RestoreNukedElements can put it back in place. Once an ancestor is removed, its fixed
        /// descendants are still matched and recorded.
        /// </summary>
        private async Task<int> NukeStickyElements(CoreWebView2 webView)
        {
            string script = @"(function() {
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
            return int.TryParse(result, out int count) ? count : 0;
        }

        private async Task RestoreNukedElements(CoreWebView2 webView)
        {
            // Elements are reinserted in reverse removal order, so a sibling recorded as
            // nextSibling is back in the DOM before anything is inserted before it. The global is
            // deleted afterwards, which makes a second call do nothing.
            string script = @"(function() {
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

        #endregion

        #region Document Dimensions

        private async Task<DocumentDimensions> GetDocumentDimensions(CoreWebView2 webView)
        {
            string script = @"JSON.stringify({
                scrollWidth: Math.max(document.body.scrollWidth, document.documentElement.scrollWidth),
                scrollHeight: Math.max(document.body.scrollHeight, document.documentElement.scrollHeight),
                viewportWidth: window.innerWidth,
                viewportHeight: window.innerHeight
            })";

            var result = await webView.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the script result as JSON, so the stringified object
            // arrives as a JSON string literal and must be unwrapped once before being parsed as
            // an object.
            string jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(result);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DocumentDimensions>(jsonString);
        }

        private async Task<ScrollPosition> GetScrollPosition(CoreWebView2 webView)
        {
            string script = "JSON.stringify({ x: Math.round(window.scrollX), y: Math.round(window.scrollY) })";
            var result = await webView.ExecuteScriptAsync(script);
            string jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(result);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ScrollPosition>(jsonString);
        }

        private async Task ScrollTo(CoreWebView2 webView, int x, int y)
        {
            await webView.ExecuteScriptAsync($"window.scrollTo({x}, {y})");
        }
        #endregion

        #region Capture
        private async Task<byte[]> CaptureViewport(CoreWebView2 webView)
        {
            // The DevTools screenshot covers the current viewport only, which is why the page is
            // scrolled for each slice.
            var result = await webView.CallDevToolsProtocolMethodAsync(
                "Page.captureScreenshot",
                @"{ ""format"": ""png"" }"
            );

            dynamic resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(result);
            dynamic data = resultObj?.data;

            if (data == null)
                throw new InvalidOperationException("Screenshot capture returned no data");

            string imgBase64 = data;
            return Convert.FromBase64String(imgBase64);
        }
        #endregion

        #region Helper Classes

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
        #endregion
    }
}
