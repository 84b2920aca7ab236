/*
 * Sends plain HTTP requests for scripts. The URL is resolved through the nav namespace, and
 * headers are merged from the context defaults and then the request options. The body is sent as
 * UTF-8 text, and the response is read whole into a dictionary. A per-call timeout is linked to
 * the script's cancellation token, so either one stops the request. When the context supplies a
 * message handler, a short-lived client wraps it; otherwise one shared static client is used.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// The script-side request description for makeHttpRequest. Url must be non-empty, and Method is
/// upper-cased before sending, so "post" works.
/// </summary>
public sealed class HttpRequestOptions
{
    public string Url { get; set; } = "";
    public string Method { get; set; } = "GET";
    public string? Body { get; set; }
    /// <summary>Milliseconds; 0 or less uses the default of 30 seconds.</summary>
    public int Timeout { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}

/// <summary>
/// g.http: plain HTTP requests from scripts, outside the browser. Relative URLs are taken against
/// the active page.
/// </summary>
[ScriptNamespace("http", "Plain HTTP requests outside the browser; relative URLs resolve against the active page.")]
public sealed class HttpNamespace(ScriptContext ctx, NavNamespace nav)
{
    /// <summary>
    /// The client's own timeout is switched off so the per-call token alone decides when a request
    /// is cancelled, rather than the default 100 seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Returns status, statusText, body and headers; HTTP error codes are not exceptions.</summary>
    [Description("Sends the request; returns status, statusText, body and headers. HTTP error codes are returned, not thrown.")]
    public async Task<Dictionary<string, object?>> makeHttpRequest(HttpRequestOptions options)
    {
        if (string.IsNullOrEmpty(options.Url)) throw new InvalidOperationException("url is required");
        using var request = new HttpRequestMessage(new HttpMethod(options.Method.ToUpperInvariant()), nav.ResolveUrl(options.Url));
        string? contentType = null;
        // The merge is case-insensitive, so an option header replaces a default of the same name
        // in any case; for example, option "Accept" overrides default "accept".
        var requestHeaders = new Dictionary<string, string>(ctx.DefaultHeaders ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in options.Headers ?? []) requestHeaders[name] = value;
        foreach (var (name, value) in requestHeaders)
        {
            // Content-Type belongs to the content, not the request headers, so it is held back and
            // applied to the body. Without a body, it is dropped.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else request.Headers.TryAddWithoutValidation(name, value);
        }
        if (options.Body != null)
            request.Content = new StringContent(options.Body, Encoding.UTF8, contentType ?? "text/plain");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
        // A Timeout of 5000 cancels after five seconds. Either that or the script's own
        // cancellation throws OperationCanceledException, which is not caught here.
        timeout.CancelAfter(options.Timeout > 0 ? options.Timeout : 30000);
        // disposeHandler is false so that disposing this per-call client leaves the context's
        // handler usable.
        using var client = ctx.HttpMessageHandler is { } handler ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan } : null;
        using var response = await (client ?? Client).SendAsync(request, timeout.Token);
        // Response and content headers are combined, and repeated values under one name are joined
        // with ", ".
        var headers = response.Headers.Concat(response.Content.Headers)
            .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
        // status is the numeric code and statusText is empty when there is no reason phrase. The
        // body is read whole under the same timeout.
        return new Dictionary<string, object?>
        {
            ["status"] = (int)response.StatusCode,
            ["statusText"] = response.ReasonPhrase ?? "",
            ["body"] = await response.Content.ReadAsStringAsync(timeout.Token),
            ["headers"] = headers
        };
    }
}
