namespace Talletix.Scripting.Namespaces;

/// <summary>g.nav: the active page's address and navigation.</summary>
[ScriptNamespace("nav", "Navigation of the active browser tab.")]
public sealed class NavNamespace(ScriptContext ctx)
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

    public NavigationOperationResult navigateToUrl(string url, bool waitForLoad = true)
        => ctx.Browser.NavigateToUrlAsync(ResolveUrl(url), waitForLoad, cancellationToken: ctx.CancellationToken).GetAwaiter().GetResult();
}
