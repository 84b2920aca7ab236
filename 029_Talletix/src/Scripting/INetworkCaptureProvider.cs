using Microsoft.Web.WebView2.Core;
using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>
/// Provides network traffic capture capabilities for the scripting system.
/// </summary>
public interface INetworkCaptureProvider
{
    /// <summary>
    /// The tab id and name are supplied here, so captured entries can name their tab.
    /// </summary>
    void Attach(CoreWebView2 webView, string tabId, string tabName);
    void Detach(CoreWebView2 webView);
    event Action<NetworkTrafficEntry> RequestCaptured;
    /// <summary>
    /// This is settable separately from Attach and Detach.
    /// </summary>
    bool IsEnabled { get; set; }
}
