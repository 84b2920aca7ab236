using Microsoft.Web.WebView2.Core;
using Talletix;

namespace Talletix;

/// <summary>
/// Service that provides access to CoreWebView2 instances per tab
/// </summary>
public interface IWebView2TabAccessor
{
    /// <summary>
    /// Gets the CoreWebView2 for a specific tab ID
    /// </summary>
    /// <param name="tabId">The tab ID to get the WebView for</param>
    /// <returns>The CoreWebView2 instance</returns>
    CoreWebView2? GetWebViewForTab(string tabId);

    /// <summary>
    /// Gets the CoreWebView2 for the currently active tab
    /// </summary>
    /// <returns>The CoreWebView2 instance or null if no active tab</returns>
    CoreWebView2? GetActiveWebView();

    /// <summary>
    /// Gets the tab info for a CoreWebView2 instance
    /// </summary>
    /// <param name="webView">The WebView2 instance</param>
    /// <returns>The tab info or null if not found</returns>
    BrowserTabInfo? GetTabForWebView(CoreWebView2 webView);
}
