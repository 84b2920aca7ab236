/*
 * Records HTTP responses seen by attached WebView2 instances and raises each one as a
 * NetworkTrafficEntry through RequestCaptured. Attach maps a CoreWebView2 to a tab id and name and
 * subscribes the response handler; Detach removes the mapping and the subscription. For each
 * response, the handler copies the request and response headers, reads the body up to
 * BodySizeCapBytes, and tags the entry with a resource type taken from its content type or URL
 * extension. Any error inside the handler is swallowed, so a failed capture only means no entry or
 * a body-less entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Talletix.Data;

namespace Talletix.Scripting
{
    /// <summary>
    /// Captures traffic from WebView2 browser tabs using CoreWebView2.WebResourceResponseReceived.
    /// This captures ALL HTTP(S) responses from the user's browsing, not just automation actions.
    /// </summary>
    public class WebViewCaptureProvider : INetworkCaptureProvider
    {
        /// <summary>
        /// The key set decides which senders the handler accepts, and the value supplies tab
        /// identity to every entry built for that view.
        /// </summary>
        private readonly Dictionary<CoreWebView2, (string TabId, string TabName)> _attachedWebViews 
            = new Dictionary<CoreWebView2, (string, string)>();

        /// <summary>
        /// Gets or sets whether capture is currently enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Maximum body size to capture (1MB default).
        /// </summary>
        public long BodySizeCapBytes { get; set; } = 1024 * 1024;

        /// <summary>
        /// Raised when a completed request/response pair is captured.
        /// </summary>
        public event Action<NetworkTrafficEntry> RequestCaptured;

        /// <summary>
        /// Attaches to a WebView2 tab's CoreWebView2 instance.
        /// </summary>
        public void Attach(CoreWebView2 webView, string tabId, string tabName)
        {
            // A repeated Attach returns early, so the handler is never subscribed twice and
            // RequestCaptured fires once per response.
            if (_attachedWebViews.ContainsKey(webView))
                return;

            _attachedWebViews[webView] = (tabId, tabName);
            webView.WebResourceResponseReceived += OnWebResourceResponseReceived;
        }

        /// <summary>
        /// Detaches from a WebView2 tab.
        /// </summary>
        public void Detach(CoreWebView2 webView)
        {
            // Remove returns false for a view that was never attached, which makes Detach of an
            // unknown view a no-op instead of an unbalanced unsubscribe.
            if (_attachedWebViews.Remove(webView))
            {
                webView.WebResourceResponseReceived -= OnWebResourceResponseReceived;
            }
        }

        /// <summary>
        /// An async event handler must return void, so the caller cannot observe its exceptions;
        /// the outer catch keeps failures from escaping.
        /// </summary>
        private async void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // When capture is disabled or the sender is not a CoreWebView2, the response is
            // dropped without raising anything.
            if (!IsEnabled || !(sender is CoreWebView2 webView))
                return;

            // Responses from a view detached while they were in flight are ignored here.
            if (!_attachedWebViews.TryGetValue(webView, out var tabInfo))
                return;

            try
            {
                // Build the entry from response (includes request info)
                var entry = new NetworkTrafficEntry
                {
                    TabId = tabInfo.TabId,
                    TabName = tabInfo.TabName,
                    Timestamp = DateTime.UtcNow,
                    Url = e.Request.Uri,
                    Method = e.Request.Method,
                    ResourceType = ClassifyResourceType(e.Request.Uri, e.Response?.Headers)
                };

                // Copy request headers
                foreach (var header in e.Request.Headers)
                {
                    entry.RequestHeaders[header.Key] = header.Value;
                }

                // Capture response if available
                if (e.Response != null)
                {
                    entry.ResponseStatusCode = e.Response.StatusCode;
                    entry.ResponseReasonPhrase = e.Response.ReasonPhrase;

                    // Copy response headers
                    foreach (var header in e.Response.Headers)
                    {
                        entry.ResponseHeaders[header.Key] = header.Value;
                    }

                    // Extract content type and length
                    if (entry.ResponseHeaders.TryGetValue("content-type", out var contentType))
                        entry.ContentType = contentType;
                    else if (entry.ResponseHeaders.TryGetValue("Content-Type", out contentType))
                        entry.ContentType = contentType;

                    // The header is checked in lowercase, then title case. An unparsable value
                    // leaves ContentLength unset here, so the size check below cannot skip the
                    // read.
                    if (entry.ResponseHeaders.TryGetValue("content-length", out var contentLengthStr)
                        && long.TryParse(contentLengthStr, out var contentLength))
                    {
                        entry.ContentLength = contentLength;
                    }
                    else if (entry.ResponseHeaders.TryGetValue("Content-Length", out contentLengthStr)
                        && long.TryParse(contentLengthStr, out contentLength))
                    {
                        entry.ContentLength = contentLength;
                    }

                    // Capture response body (with size cap)
                    try
                    {
                        // A declared length above the cap skips the body read entirely. With the 1
                        // MB default (1,048,576), a Content-Length of 2,000,000 marks the entry
                        // truncated and stores no body.
                        if (entry.ContentLength > BodySizeCapBytes)
                        {
                            entry.ResponseBodyTruncated = true;
                        }
                        else
                        {
                            // After this await, ConfigureAwait(false) lets the rest of the
                            // handler, including the event raise, continue off the UI thread.
                            using (var stream = await e.Response.GetContentAsync().ConfigureAwait(false))
                            {
                                if (stream != null)
                                {
                                    using (var ms = new System.IO.MemoryStream())
                                    {
                                        await stream.CopyToAsync(ms).ConfigureAwait(false);
                                        var body = ms.ToArray();
                                        
                                        if (body.Length > BodySizeCapBytes)
                                        {
                                            // This branch covers bodies with no Content-Length or
                                            // an understated one; only the first BodySizeCapBytes
                                            // bytes are kept.
                                            entry.ResponseBody = body.Take((int)BodySizeCapBytes).ToArray();
                                            entry.ResponseBodyTruncated = true;
                                        }
                                        else
                                        {
                                            entry.ResponseBody = body;
                                        }
                                        // ContentLength becomes the full byte count read, not the
                                        // stored length. For example, a 1,572,864-byte body with a
                                        // 1 MB cap stores 1,048,576 bytes but reports 1,572,864.
                                        entry.ContentLength = body.Length;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Body capture failed - continue with status/headers only (silent)
                    }
                }

                // Subscribers may run on a non-UI thread, and any exception they throw is
                // swallowed by the outer catch.
                RequestCaptured?.Invoke(entry);
            }
            catch
            {
                // Silent ignore - never crash the browser
            }
        }

        /// <summary>
        /// The first content-type header found by a case-insensitive scan wins. If that header is
        /// missing or matches none of the checks, for example "text/plain", the URL extension
        /// decides.
        /// </summary>
        private static string ClassifyResourceType(string url, CoreWebView2HttpResponseHeaders responseHeaders)
        {
            // Try to get from response headers first
            string contentType = null;
            if (responseHeaders != null)
            {
                foreach (var header in responseHeaders)
                {
                    if (header.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = header.Value;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(contentType))
            {
                // Check order matters. "application/xhtml+xml" is classed as Document before the
                // xml test is reached, and "image/svg+xml" is classed as Image.
                if (contentType.Contains("html")) return "Document";
                if (contentType.Contains("javascript")) return "Script";
                if (contentType.Contains("css")) return "Stylesheet";
                if (contentType.Contains("image")) return "Image";
                if (contentType.Contains("font")) return "Font";
                if (contentType.Contains("video") || contentType.Contains("audio")) return "Media";
                if (contentType.Contains("json")) return "XHR";
                if (contentType.Contains("xml")) return "XHR";
            }

            // Fall back to URL extension
            var path = url.Split('?')[0].Split('#')[0];
            // The query and fragment are stripped first, so "/x/app.js?v=2" becomes "/x/app.js"
            // and is classed as Script. The suffix tests are case-sensitive, so "APP.JS" does not
            // match.
            if (path.EndsWith(".js") || path.EndsWith(".mjs")) return "Script";
            if (path.EndsWith(".css")) return "Stylesheet";
            if (path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".jpeg") || 
                path.EndsWith(".gif") || path.EndsWith(".svg") || path.EndsWith(".ico") || path.EndsWith(".webp")) 
                return "Image";
            if (path.EndsWith(".woff") || path.EndsWith(".woff2") || path.EndsWith(".ttf") || path.EndsWith(".eot")) 
                return "Font";
            if (path.EndsWith(".mp4") || path.EndsWith(".webm") || path.EndsWith(".mp3") || path.EndsWith(".ogg")) 
                return "Media";

            // A response that matches neither a content-type rule nor a known extension is classed
            // as Other.
            return "Other";
        }
    }
}
