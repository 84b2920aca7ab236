using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.nav: the active page's address and navigation.</summary>
[ScriptNamespace("nav", "Navigation of the active browser tab.")]
public sealed class NavNamespace(ScriptContext ctx, RobotsNamespace? robots = null)
{
    /// <summary>The active page's URL, or "" without a browser.</summary>
    public string GetUrl() => ctx.ScriptExecutor.GetCurrentUrl();

    /// <summary>Resolves a URL relative to the active page; absolute URLs pass unchanged.</summary>
    public string ResolveUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)) return absolute.ToString();
        var page = GetUrl();
        if (Uri.TryCreate(page, UriKind.Absolute, out var baseUri) && Uri.TryCreate(baseUri, url, out var resolved))
            return resolved.ToString();
        throw new InvalidOperationException($"'{url}' is not an absolute URL and there is no page to resolve it against.");
    }

    /// <summary>
    /// Robots rules are checked first (which may wait out the site's crawl delay); a blocked URL is an
    /// error. Returns whether the navigation succeeded.
    /// </summary>
    [Description("Opens the URL in the active tab after the robots.txt check; returns whether the navigation succeeded.")]
    public bool navigateToUrl(string url)
    {
        var blockedReason = (robots?.CheckAsync(url) ?? RobotsNamespace.CheckAsync(ctx.Robots, null, url, ctx.CancellationToken)).GetAwaiter().GetResult();
        if (blockedReason != null) throw new InvalidOperationException(blockedReason);
        return ctx.Browser.NavigateToUrlAsync(url, cancellationToken: ctx.CancellationToken).GetAwaiter().GetResult().Success;
    }

    [Description("Blocks redirects in the browser tabs.")]
    public void blockRedirects() => ctx.TabManager!.RedirectsBlocked = true;

    [Description("Allows redirects in the browser tabs again.")]
    public void allowRedirects() => ctx.TabManager!.RedirectsBlocked = false;
}
