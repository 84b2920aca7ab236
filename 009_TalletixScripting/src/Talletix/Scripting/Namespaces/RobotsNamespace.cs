using System.ComponentModel;
using Talletix.Services;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.robots: robots.txt checks for scripted navigation, with a per-engine switch to turn them off.</summary>
[ScriptNamespace("robots", "robots.txt rules and crawl delays for scripted navigation.")]
public sealed class RobotsNamespace(ScriptContext ctx)
{
    // Lasts for the rest of this engine's life, across script runs: false from disable, null
    // (defer to the service's own Enabled flag) from enable.
    private bool? _override;

    /// <summary>Why the URL may not be fetched, or null; may wait out the site's crawl delay first.</summary>
    internal Task<string?> CheckAsync(string url) => CheckAsync(ctx.Robots, _override, url, ctx.CancellationToken);

    /// <summary>
    /// The robots check navigation and isAllowed share: the reason a URL is blocked, or null when it
    /// may be fetched (after waiting out the site's crawl delay) or checking is off.
    /// </summary>
    internal static async Task<string?> CheckAsync(IRobotsComplianceService? robots, bool? robotsOverride, string url, CancellationToken ct)
    {
        if (robots == null || !robots.Enabled)
            return null;
        // Only false disables the check. The null value set by g.robots.enable defers to the
        // service's own Enabled flag. No code path stores true.
        if (robotsOverride is false)
            return null;

        var (allowed, crawlDelay) = await robots.CheckAsync(url, ct);
        if (!allowed)
            return $"Blocked by robots.txt: {url}";

        // The crawl delay is applied only to URLs that are allowed. Blocked URLs return before any
        // waiting.
        if (crawlDelay is { } delay)
            await robots.ApplyCrawlDelayAsync(url, delay, ct);

        return null;
    }

    [Description("Whether robots.txt allows the URL (always true while checking is off); may wait out the site's crawl delay.")]
    public bool isAllowed(string url) => CheckAsync(url).GetAwaiter().GetResult() == null;

    [Description("The site's crawl delay for the URL in seconds, or null when none applies or checking is off.")]
    public double? getCrawlDelay(string url)
    {
        var robots = ctx.Robots;
        if (robots == null || !robots.Enabled || _override is false)
            return null;
        var (_, delay) = robots.CheckAsync(url, ctx.CancellationToken).GetAwaiter().GetResult();
        return delay?.TotalSeconds;
    }

    [Description("Turns robots.txt checks off for this engine until enable is called; returns true.")]
    public bool disable()
    {
        _override = false;
        return true;
    }

    [Description("Hands robots.txt checks back to the host's setting; returns true.")]
    public bool enable()
    {
        _override = null;
        return true;
    }
}
