using Microsoft.Web.WebView2.Core;

namespace Talletix.Input;

/// <summary>
/// Input service that dispatches mouse and keyboard events
/// to a WebView2 control.
/// </summary>
public interface IWebViewInputService : IInputService
{
    /// <summary>
    /// Set the target CoreWebView2 for event dispatch.
    /// </summary>
    void SetTarget(CoreWebView2 webView);

    /// <summary>
    /// Scroll the target element into view.
    /// </summary>
    Task ScrollToElementAsync(string selector, string selectorType = "css");
}
