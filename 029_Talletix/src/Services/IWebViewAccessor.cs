using Microsoft.Web.WebView2.Core;


namespace Talletix.Services;

/// <summary>
/// Provides access to the active CoreWebView2 instance.
/// </summary>
public interface IWebViewAccessor
{
    /// <summary>
    /// Gets the currently active CoreWebView2, or null if no tab is active.
    /// </summary>
    CoreWebView2? GetActiveWebView();

    /// <summary>
    /// Gets the CoreWebView2 for a specific tab.
    /// </summary>
    CoreWebView2? GetWebViewForTab(string tabId);
}
