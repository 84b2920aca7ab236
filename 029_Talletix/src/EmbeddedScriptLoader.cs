using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace Talletix;

/// <summary>
/// Loads embedded JavaScript resources and caches them for injection.
/// </summary>
public static class EmbeddedScriptLoader
{
    /// <summary>
    /// Cached script text is kept until ClearCache; the lock guards a plain Dictionary that is not
    /// thread-safe.
    /// </summary>
    private static readonly Dictionary<string, string> _scriptCache = [];
    private static readonly object _cacheLock = new();

    /// <summary>
    /// Get the script content for a resource from the current assembly by name.
    /// </summary>
    /// <param name="resourceName">The resource name (e.g. "Talletix.actionPlayer.js")</param>
    public static string GetScriptContent(string resourceName)
    {
        lock (_cacheLock)
        {
            if (_scriptCache.TryGetValue(resourceName, out var cached))
                return cached;

            var assembly = Assembly.GetExecutingAssembly();
            // Resource names are case-sensitive and include the default namespace prefix, e.g.
            // "Talletix.actionPlayer.js".
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found");
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            _scriptCache[resourceName] = content;
            return content;
        }
    }

    internal static void ClearCache()
    {
        lock (_cacheLock)
        {
            _scriptCache.Clear();
        }
    }

    /// <summary>
    /// Inject a script file into a WebView2 by resource name.
    /// </summary>
    /// <param name="webView">The WebView2 to inject into.</param>
    /// <param name="resourceName">The resource name (e.g. "Talletix.actionPlayer.js")</param>
    public static async Task InjectScriptAsync(CoreWebView2 webView, string resourceName)
    {
        var script = GetScriptContent(resourceName);
        await webView.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Inject the action player script.
    /// </summary>
    public static async Task InjectActionPlayerAsync(CoreWebView2 webView)
    {
        await InjectScriptAsync(webView, "Talletix.actionPlayer.js");
    }

    /// <summary>
    /// Check if the action player is already loaded in a WebView.
    /// </summary>
    public static async Task<bool> IsActionPlayerLoadedAsync(CoreWebView2 webView)
    {
        try
        {
            // ExecuteScriptAsync returns JSON, so a boolean result arrives as the text "true" or
            // "false".
            var result = await webView.ExecuteScriptAsync("typeof window.__actionPlayer !== 'undefined'");
            return result == "true";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Ensure the action player is loaded, injecting if necessary.
    /// </summary>
    public static async Task EnsureActionPlayerAsync(CoreWebView2 webView)
    {
        // The check and the injection are separate awaits, so two concurrent callers can both
        // inject.
        if (!await IsActionPlayerLoadedAsync(webView))
        {
            await InjectActionPlayerAsync(webView);
        }
    }
}
