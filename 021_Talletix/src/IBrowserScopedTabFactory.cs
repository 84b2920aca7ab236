using Talletix;

namespace Talletix;

/// <summary>Creates browser tabs owned by an isolated driver scope.</summary>
public interface IBrowserScopedTabFactory
{
    /// <summary>Creates a page and hands it to <paramref name="registerOwnership"/>.</summary>
    Task<BrowserTabInfo> CreateScopedTabAsync(
        IBrowserNavigationPolicy navigationPolicy,
        Action<BrowserTabInfo> registerOwnership,
        string? name = null,
        TabOrigin origin = TabOrigin.Script,
        CancellationToken cancellationToken = default);
}
