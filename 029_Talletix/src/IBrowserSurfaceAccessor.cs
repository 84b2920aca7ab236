namespace Talletix;

/// <summary>
/// Resolves a tab identifier to its WebView2-backed surface.
/// This is the boundary where logical tabs become concrete browser surfaces.
/// </summary>
public interface IBrowserSurfaceAccessor
{
    /// <summary>
    /// The return type is not nullable, unlike the CoreWebView2 lookups on the other accessors.
    /// </summary>
    BrowserTabControl GetSurfaceForTab(string tabId);

    BrowserTabControl GetActiveSurface();
}
