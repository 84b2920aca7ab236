using Microsoft.Web.WebView2.Core;
using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>The browser's captured HTTP traffic and navigation history, as scripts and panes read them.</summary>
public interface INetworkCaptureService
{
    /// <summary>Whether requests are captured; navigations are recorded either way.</summary>
    bool IsEnabled { get; set; }
    event Action<NetworkTrafficEntry>? TrafficCaptured;
    event Action<NavigationEntry>? NavigationRecorded;
    void RecordNavigation(NavigationEntry entry);
    /// <summary>Newest first; query matches URL or title.</summary>
    IEnumerable<NavigationEntry> SearchNavigation(string? query = null, string? tabId = null, int limit = 100);
    /// <summary>Newest first; query matches the URL, statusCodeMin/Max bound the status.</summary>
    IEnumerable<NetworkTrafficEntry> SearchTraffic(string? query = null, string? method = null, int? statusCodeMin = null,
        int? statusCodeMax = null, string? tabId = null, int limit = 100);
    NetworkTrafficEntry? GetById(string id);
    /// <summary>The stored response body, inline or from its file; null when none was kept.</summary>
    byte[]? GetResponseBody(string id);
    int NavigationCount();
    int TrafficCount();
    void ClearNavigation();
    void ClearTraffic();
}

/// <summary>
/// Stores what the WebView capture provider sees in the traffic repository and raises
/// TrafficCaptured; keeps navigation history; prunes both after RetentionDays.
/// </summary>
public sealed class NetworkCaptureService : INetworkCaptureService
{
    private readonly INetworkCaptureProvider _provider;
    private readonly INavigationHistoryRepository _navigation;
    private readonly INetworkTrafficRepository _traffic;

    public NetworkCaptureService(INetworkCaptureProvider provider, INavigationHistoryRepository navigation, INetworkTrafficRepository traffic)
    {
        _provider = provider;
        _navigation = navigation;
        _traffic = traffic;
        _provider.RequestCaptured += entry =>
        {
            _traffic.Insert(entry);
            TrafficCaptured?.Invoke(entry);
        };
    }

    public event Action<NetworkTrafficEntry>? TrafficCaptured;
    public event Action<NavigationEntry>? NavigationRecorded;
    /// <summary>Raised after PruneHistory with a line describing what was removed.</summary>
    public event Action<string>? PruneCompleted;

    public int RetentionDays { get; set; } = 30;

    public bool IsEnabled
    {
        get => _provider.IsEnabled;
        set => _provider.IsEnabled = value;
    }

    public void AttachToTab(CoreWebView2 webView, string tabId, string tabName) => _provider.Attach(webView, tabId, tabName);
    public void DetachFromTab(CoreWebView2 webView) => _provider.Detach(webView);

    public void RecordNavigation(NavigationEntry entry)
    {
        _navigation.Insert(entry);
        NavigationRecorded?.Invoke(entry);
    }

    public IEnumerable<NavigationEntry> SearchNavigation(string? query = null, string? tabId = null, int limit = 100) =>
        _navigation.Search(query!, tabId!, null, null, 0, limit);

    public IEnumerable<NetworkTrafficEntry> SearchTraffic(string? query = null, string? method = null, int? statusCodeMin = null,
        int? statusCodeMax = null, string? tabId = null, int limit = 100) =>
        _traffic.Search(query!, method!, statusCodeMin, statusCodeMax, null!, tabId!, null, null, 0, limit);

    public NetworkTrafficEntry? GetById(string id) => _traffic.GetById(id);

    public byte[]? GetResponseBody(string id)
    {
        var entry = _traffic.GetById(id);
        if (entry?.ResponseBody != null) return entry.ResponseBody;
        return entry?.ResponseBodyPath is { } path && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public int NavigationCount() => _navigation.Count();
    public int TrafficCount() => _traffic.Count();
    public void ClearNavigation() => _navigation.Clear();
    public void ClearTraffic() => _traffic.Clear();

    /// <summary>Deletes navigation and traffic older than RetentionDays; 0 or less keeps everything.</summary>
    public void PruneHistory()
    {
        if (RetentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        var navigations = _navigation.DeleteOlderThan(cutoff);
        var requests = _traffic.DeleteOlderThan(cutoff);
        PruneCompleted?.Invoke($"Removed {navigations} navigation(s) and {requests} request(s) older than {RetentionDays} days.");
    }
}
