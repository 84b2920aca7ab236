/*
 * Shows scripts the navigation records held by the network capture service, which is looked up on
 * each call and throws when absent. search passes the query, tab and limit to the service and then
 * filters by status code here. Because the limit is applied first, a status filter can return
 * fewer than limit entries. Each record becomes a dictionary of plain values, with the navigation
 * type as its name and the timestamp as an ISO 8601 round-trip string.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.history: the browser's navigation history as network capture records it.</summary>
[ScriptNamespace("history", "The browser's navigation history.")]
public sealed class HistoryNamespace(ScriptContext ctx)
{
    private INetworkCaptureService Capture => ctx.NetworkCapture ?? throw new InvalidOperationException("Network capture service not available");

    /// <summary>Newest first; navigations carry no method, so method filters nothing.</summary>
    [Description("Navigations, newest first, whose URL or title matches the query, optionally by status code and tab.")]
    public List<Dictionary<string, object?>> search(string? query = null, string? method = null, int? statusCode = null, string? tabId = null, int limit = 50) =>
        Capture.SearchNavigation(query, tabId, limit)
            .Where(entry => statusCode == null || entry.HttpStatusCode == statusCode)
            .Select(entry => new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["url"] = entry.Url,
                ["title"] = entry.Title,
                ["statusCode"] = entry.HttpStatusCode,
                ["navigationType"] = entry.NavigationType.ToString(),
                ["tabId"] = entry.TabId,
                ["tabName"] = entry.TabName,
                ["timestamp"] = entry.Timestamp.ToString("o"),
                ["referrer"] = entry.Referrer
            }).ToList();

    [Description("How many navigations are recorded.")]
    public int count() => Capture.NavigationCount();

    [Description("Forgets the recorded navigations.")]
    public void clear() => Capture.ClearNavigation();
}
