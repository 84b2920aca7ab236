namespace Talletix.Services;

/// <summary>
/// robots.txt compliance for scripted navigation: whether a URL may be fetched and the site's
/// declared crawl delay.
/// </summary>
public interface IRobotsComplianceService
{
    bool Enabled { get; set; }
    bool EnforceCrawlDelay { get; set; }
    Task<(bool allowed, TimeSpan? crawlDelay)> CheckAsync(string url, CancellationToken cancellationToken = default);
    Task ApplyCrawlDelayAsync(string url, TimeSpan crawlDelay, CancellationToken cancellationToken = default);
}
