using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Talletix;

namespace Talletix;

/// <summary>
/// Constructs visual browser surfaces for logical tabs without exposing WPF creation details to the runtime layer.
/// </summary>
public interface IBrowserSurfaceFactory
{
    /// <summary>
    /// Creating the surface is separate from InitializeSurfaceAsync, which needs a
    /// CoreWebView2Environment and may be cancelled.
    /// </summary>
    BrowserTabControl CreateSurface(BrowserTabInfo tab, IBrowserTabManager tabManager);

    /// <summary>
    /// Call this after CreateSurface on the surface that method returned.
    /// </summary>
    Task InitializeSurfaceAsync(
        BrowserTabControl surface,
        CoreWebView2Environment environment,
        BrowserTabInfo tab,
        CancellationToken cancellationToken = default);
}
