/*
 * Fetches resources for a browser, but only from the scheme, host and port of the selected URL,
 * one read at a time. Every refusal returns a 403 and raises a blocked counter. Shared caps limit
 * the request count and total body bytes. Only a small fixed header set is passed back.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Talletix.Workspace.Authoring.Http;

public sealed record WorkspaceSourceBrowserResource(int StatusCode, string Headers, byte[] Body);

public sealed class WorkspaceSourceBrowserResources : IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _origin;
    private int _requests;
    private int _bytes;
    private int _blocked;
    private readonly SemaphoreSlim _reading = new(1, 1);
    /// <summary>
    /// The count is reported capped at 1000, although the counter itself keeps rising.
    /// </summary>
    public int BlockedRequests => Math.Min(1000, Volatile.Read(in _blocked));
    public void Block() => Interlocked.Increment(ref _blocked);
    public bool Allows(string url) => WorkspaceSourceEvidenceText.TryUrl(url, out Uri target) && target.GetLeftPart(UriPartial.Authority) == _origin.GetLeftPart(UriPartial.Authority);
    public WorkspaceSourceBrowserResources(WorkspaceSourceInspectionSelection selection, WorkspaceSourceInspectionOptions options)
    { _origin = new(selection.Url); _client = WorkspaceSourceEvidenceHttpFetcher.CreateClient(selection, options); }
    public async Task<WorkspaceSourceBrowserResource> ReadAsync(string url, string method, bool document, CancellationToken token)
    {
        // The wait is outside the try, so a cancelled wait never reaches the Release in finally.
        await _reading.WaitAsync(token);
        try
        {
            if (!WorkspaceSourceEvidenceText.TryUrl(url, out Uri target) || target.GetLeftPart(UriPartial.Authority) != _origin.GetLeftPart(UriPartial.Authority))
            { return Denied(); }
            using HttpRequestMessage request = new(method == "HEAD" ? HttpMethod.Head : HttpMethod.Get, target);
            // Both kinds of read share one counter, so after 150 reads of any kind, document reads
            // are refused while others continue.
            request.Headers.Add("DNT", "1");
            // Document reads allow 150 requests and other reads allow 500.
            if (Interlocked.Increment(ref _requests) > (document ? 150 : 500)) { return Denied(); }
            using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            MediaTypeHeaderValue? media = response.Content.Headers.ContentType;
            // Without Content-Length this is null; the comparisons below are then false, and only
            // the byte caps apply.
            long? remaining = response.Content.Headers.ContentLength;
            // Declared lengths over 262144 bytes (256 KiB) are refused before any body is read.
            if (remaining > 262144) { return Denied(); }
            await using Stream stream = await response.Content.ReadAsStreamAsync(token);
            using MemoryStream memory = new(); byte[] buffer = new byte[16384];
            // The cumulative byte cap is shared by all reads. A body that overruns its declared
            // length is refused: with 100 declared and 120 received, remaining becomes -20.
            while (true) { int count = await stream.ReadAsync(buffer.AsMemory(0, 16384), token); if (count == 0) break; remaining -= count; if (Interlocked.Add(ref _bytes, count) > 262144 || memory.Length + count > 262144 || remaining < 0) { return Denied(); } memory.Write(buffer, 0, count); }
            // Only the media type is kept, so parameters such as charset are dropped.
            StringBuilder headers = new(); headers.Append("Content-Type: "); headers.Append(media?.MediaType ?? "application/octet-stream"); headers.Append("\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nCache-Control: no-store\r\n");
            // Any status code passes through unchanged, and a HEAD read gets an empty body.
            return new((int)response.StatusCode, headers.ToString(), method == "HEAD" ? [] : memory.ToArray());
        }
        finally
        {
            _reading.Release();
        }
    }
    /// <summary>
    /// Raises the blocked counter on every refusal, including those from the request and byte caps.
    /// </summary>
    public WorkspaceSourceBrowserResource Denied()
    {
        Block();
        return new(403, "Content-Type: text/plain\r\nCache-Control: no-store\r\n", []);
    }
    public void Dispose() { _client.Dispose(); _reading.Dispose(); }
}
