/*
 * Exposes the traffic that ctx.NetworkCapture recorded to scripts as plain dictionaries and lists.
 * Every member goes through the Capture property, so a missing capture service surfaces as an
 * InvalidOperationException on the first call that needs it, not when the namespace is built.
 * Lookups by id use the same ids that search and waitForRequest put under "id". Entry converts
 * each NetworkTrafficEntry into a table: a short form for search, and a full form with headers for
 * single-entry calls.
 */
using System.ComponentModel;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.network: the browser traffic the network capture service recorded.</summary>
[ScriptNamespace("network", "Captured browser network traffic: search, bodies, capture on/off, waiting for a request.")]
public sealed class NetworkNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Read again on each access, so a capture service attached to the context later is picked up.
    /// </summary>
    private INetworkCaptureService Capture => ctx.NetworkCapture
        ?? throw new InvalidOperationException("Network capture service not available");

    /// <summary>
    /// resourceType is not passed to the service. Entries the service returns, already cut to
    /// limit, are filtered here by exact string match, so a call may return fewer than limit rows.
    /// </summary>
    [Description("Captured requests (summaries), newest first, filtered by URL text, method, status code, resource type and tab.")]
    public List<Dictionary<string, object?>> search(string? query = null, string? method = null, int? statusCode = null,
        string? resourceType = null, string? tabId = null, int limit = 50) =>
        Capture.SearchTraffic(query, method, statusCode, statusCode, tabId, limit)
            .Where(entry => resourceType == null || entry.ResourceType == resourceType)
            .Select(entry => Entry(entry, summary: true)).ToList();

    /// <summary>
    /// A missing id throws instead of returning null.
    /// </summary>
    [Description("The captured request with this id, with its headers.")]
    public Dictionary<string, object?> getById(string id) =>
        Entry(Capture.GetById(id) ?? throw new InvalidOperationException($"No network traffic entry found for ID: {id}"), summary: false);

    /// <summary>The entry is looked up only for its content type; without it the body is base64.</summary>
    [Description("The response body: text for textual content types, else base64.")]
    public string getResponseBody(string id)
    {
        var body = Capture.GetResponseBody(id)
            ?? throw new InvalidOperationException($"No response body available for ID: {id}");
        // The entry is looked up a second time just to pass its ContentType to the helper.
        return NetworkCaptureScriptHelper.BodyToString(body, Capture.GetById(id)?.ContentType);
    }

    [Description("The request body (text or base64), or null when it had none.")]
    public string? getRequestBody(string id)
    {
        var entry = Capture.GetById(id)
            ?? throw new InvalidOperationException($"No network traffic entry found for ID: {id}");
        // The request's content type is taken from RequestHeaders under the key "Content-Type",
        // while the response side uses the entry's ContentType field.
        return entry.RequestBody == null ? null : NetworkCaptureScriptHelper.BodyToString(entry.RequestBody, entry.RequestHeaders.GetValueOrDefault("Content-Type"));
    }

    [Description("How many requests are captured.")]
    public double count() => Capture.TrafficCount();

    [Description("Deletes the captured traffic.")]
    public void clear() => Capture.ClearTraffic();

    [Description("Starts capturing requests.")]
    public void enable() => Capture.IsEnabled = true;

    [Description("Stops capturing requests.")]
    public void disable() => Capture.IsEnabled = false;

    [Description("Whether requests are captured.")]
    public bool isEnabled() => Capture.IsEnabled;

    /// <summary>
    /// Returns the full form, with headers, for the entry the helper hands back.
    /// </summary>
    [Description("Waits for the next request whose URL contains urlPattern (and of method, when given); fails after timeoutMs.")]
    public Dictionary<string, object?> waitForRequest(string urlPattern, string? method = null, int timeoutMs = 10000) =>
        Entry(NetworkCaptureScriptHelper.WaitForRequest(Capture, urlPattern, method, timeoutMs), summary: false);

    /// <summary>The summary form leaves out headers and the reason phrase so search results stay small.</summary>
    private static Dictionary<string, object?> Entry(NetworkTrafficEntry e, bool summary)
    {
        // Numeric fields are cast to double. Timestamp uses the round-trip "o" format, for example
        // 2024-05-01T12:00:00.0000000+00:00. A null content type becomes "".
        var table = new Dictionary<string, object?>
        {
            ["id"] = e.Id,
            ["method"] = e.Method,
            ["url"] = e.Url,
            ["responseStatusCode"] = (double)e.ResponseStatusCode,
            ["contentType"] = e.ContentType ?? "",
            ["contentLength"] = (double)e.ContentLength,
            ["resourceType"] = e.ResourceType,
            ["tabId"] = e.TabId,
            ["tabName"] = e.TabName,
            ["timestamp"] = e.Timestamp.ToString("o"),
            ["durationMs"] = (double)e.DurationMs
        };
        // Headers are handed over as the entry's own dictionaries.
        if (!summary)
        {
            table["requestHeaders"] = e.RequestHeaders;
            table["responseHeaders"] = e.ResponseHeaders;
            // A null reason phrase becomes "" here as well.
            table["responseReasonPhrase"] = e.ResponseReasonPhrase ?? "";
        }
        return table;
    }
}
