/*
 * Sends one streaming chat-completions request authorised with a bearer credential and reads the
 * server-sent-event body line by line under byte limits. Text content and tool-call fragments are
 * accumulated into a completion, with an optional reported cost. Reaching the gateway, an error
 * status and a malformed body each surface as a WorkspaceInferenceException carrying a short code.
 * The HttpClient comes from the supplied factory on every call, or otherwise from one lazily built
 * client shared by all instances.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Talletix.Workspace.Authoring.Http;

/// <summary>Authenticated OpenAI-compatible Chat Completions SSE transport.</summary>
public sealed class WorkspaceInferenceHttpTransport : IWorkspaceInferenceTransport
{
    /// <summary>
    /// Redirects, cookies and proxies are off, so a 307 or 308 comes back as a status that is
    /// refused below. Timeout is infinite because the body is streamed, so only the 10 second
    /// connect timeout and the caller's token limit the wait. MaxResponseHeadersLength is counted
    /// in kilobytes, so 16 allows 16 KB of headers.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedClient = new(() =>
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            MaxResponseHeadersLength = 16
        });
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        return client;
    });

    /// <summary>
    /// Used for chunks without an object at choices[0].delta, so the content and tool_calls lookups
    /// below find nothing instead of throwing.
    /// </summary>
    private static readonly JsonElement EmptyDelta = JsonSerializer.Deserialize<JsonElement>("{}");

    public WorkspaceInferenceHttpTransport() : this(() => SharedClient.Value)
    {
    }

    /// <summary>
    /// The factory is invoked once per CompleteAsync call, not when the transport is constructed.
    /// </summary>
    public WorkspaceInferenceHttpTransport(Func<HttpClient> client)
    {
        _client = client;
    }

    private readonly Func<HttpClient> _client;

    public const int MaximumWireBytes = 1024 * 1024;
    public const int MaximumLineBytes = 192 * 1024;

    public async Task<WorkspaceInferenceCompletion> CompleteAsync(
        WorkspaceInferenceGateway gateway,
        WorkspaceInferenceModel model,
        string credential,
        IReadOnlyList<WorkspaceInferenceMessage> messages,
        IReadOnlyList<WorkspaceInferenceTool> tools,
        int maximumOutputTokens,
        Action? onFirstDelta,
        CancellationToken token)
    {
        // Each tool becomes a function-type entry whose RequiredArguments are sent as its
        // parameters; stream=true is what makes the response an event stream.
        var payload = new
        {
            model = model.Model,
            messages = messages.Select(m => new { role = m.Role, content = m.Content }),
            tools = tools.Select(t => new
                { type = "function", function = new { name = t.Name, description = t.Description, parameters = t.RequiredArguments } }),
            tool_choice = "auto",
            stream = true,
            store = false,
            max_tokens = maximumOutputTokens
        };
        // HTTP/1.1 is required exactly, so the request is neither upgraded nor downgraded.
        using var request = new HttpRequestMessage(HttpMethod.Post, gateway.ChatCompletionsUri) { Version = HttpVersion.Version11, VersionPolicy = HttpVersionPolicy.RequestVersionExact, Content = JsonContent.Create(payload) };
        request.Headers.Accept.ParseAdd("text/event-stream");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);

        var client = _client();
        HttpResponseMessage response;
        // ResponseHeadersRead returns once headers arrive so the body can be streamed. A
        // cancellation becomes inference-network only when the caller's token was not cancelled,
        // such as a connect timeout; a caller cancellation propagates unchanged.
        try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
        catch (HttpRequestException) { throw new WorkspaceInferenceException("inference-network", "The configured inference gateway could not be reached."); }
        catch (IOException) { throw new WorkspaceInferenceException("inference-network", "The configured inference gateway could not be reached."); }
        catch (TimeoutException) { throw new WorkspaceInferenceException("inference-network", "The configured inference gateway could not be reached."); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new WorkspaceInferenceException("inference-network", "The configured inference gateway could not be reached."); }
        using (response)
        {
            // 307 and 308 are refused rather than followed; any other non-2xx status goes through
            // HttpError, so a 302, for example, maps to inference-provider.
            if (response.StatusCode == HttpStatusCode.TemporaryRedirect || response.StatusCode == HttpStatusCode.PermanentRedirect) { response.Dispose(); throw new WorkspaceInferenceException("inference-response", "The gateway attempted an unpermitted redirect. No generated edit was applied."); }
            if (!response.IsSuccessStatusCode) throw HttpError(response.StatusCode);

            (var text, var calls) = (new StringBuilder(), new SortedDictionary<int, Call>());
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            decimal? cost = null;
            int? promptTokens = null, completionTokens = null;
            var sawDone = false;
            var started = false;
            await foreach (var line in ReadLinesAsync(stream, token).ConfigureAwait(false))
            {
                // Only data fields are used; blank event separators, comment lines and other field
                // lines are skipped.
                if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var data = line.Substring(5).Trim();
                // The [DONE] marker stops reading at once, and anything after it is ignored.
                if (data == "[DONE]")
                {
                    sawDone = true;
                    break;
                }
                // Each event payload is capped at 64 KB of UTF-8, tighter than the 192 KB line
                // limit in ReadLinesAsync.
                if (System.Text.Encoding.UTF8.GetByteCount(data) > 64 * 1024)
                    throw Invalid();
                var root = JsonSerializer.Deserialize<JsonElement>(data);
                var delta = root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                    && choices[0].ValueKind == JsonValueKind.Object && choices[0].TryGetProperty("delta", out var d) && d.ValueKind == JsonValueKind.Object ? d : EmptyDelta;
                // Fires onFirstDelta on the first chunk with non-empty content: a first chunk with
                // "" does not fire it, and a following "Hi" does.
                if ((!started || text.Length == 0) && delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String && content.GetString()!.Length > 0) { started = true; onFirstDelta?.Invoke(); }
                if (delta.TryGetProperty("content", out content) && content.ValueKind == JsonValueKind.String) text.Append(content.GetString());
                // Tool calls stream as fragments that append to the entry for their index, so
                // arguments '{"a":' then '1}' assemble into '{"a":1}'.
                if (delta.TryGetProperty("tool_calls", out var toolCalls))
                    foreach (var tc in toolCalls.EnumerateArray())
                    {
                        var index = tc.GetProperty("index").GetInt32();
                        // Keeping indexes in 0..63 caps the number of distinct tool calls at 64.
                        if (index < 0 || index >= 64) throw Invalid();
                        if (!calls.TryGetValue(index, out var call)) calls[index] = call = new Call();
                        if (tc.TryGetProperty("id", out var id)) call.Id.Append(id.GetString());
                        if (tc.TryGetProperty("function", out var fn))
                        {
                            if (fn.TryGetProperty("name", out var name)) call.Name.Append(name.GetString());
                            if (fn.TryGetProperty("arguments", out var arguments)) call.Arguments.Append(arguments.GetString());
                        }
                    }
                if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                {
                    // ??= keeps the first usage counts reported; later chunks cannot overwrite
                    // them.
                    promptTokens ??= Count(usage, "prompt_tokens"); completionTokens ??= Count(usage, "completion_tokens");
                    if (usage.TryGetProperty("cost", out var c) && c.ValueKind == JsonValueKind.Number)
                    {
                        // Cost must be a decimal from 0 to 1,000,000 and identical whenever it is
                        // repeated, so 0.002 followed by 0.003 throws.
                        if (!c.TryGetDecimal(out var value) || value < 0 || value > 1_000_000 || cost is { } prior && prior != value) throw Invalid();
                        cost = value;
                    }
                }
            }
            // A stream ending without [DONE] is still accepted if it produced text or a tool call;
            // only an empty, unterminated stream is rejected.
            if (!sawDone && text.Length == 0 && calls.Count == 0) throw Invalid();
            return new(text.ToString(), calls.Values.Select(c => new WorkspaceInferenceToolCall(c.Id.ToString(), c.Name.ToString(), c.Arguments.ToString())).ToList(), cost);
        }
    }

    private sealed class Call { public StringBuilder Id = new(), Name = new(), Arguments = new(); }

    /// <summary>
    /// Splits on LF bytes and decodes each line as strict UTF-8 with a trailing CR removed,
    /// yielding any final unterminated line at end of stream. Total bytes are capped at 1 MiB and
    /// each line at 192 KiB, the same values as MaximumWireBytes and MaximumLineBytes.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadLinesAsync(Stream stream, [EnumeratorCancellation] CancellationToken token)
    {
        var buffer = new byte[4096]; using var line = new MemoryStream(); var total = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) { if (line.Length > 0) yield return Line(line); yield break; }
            total += read; if (total > 1024 * 1024) throw Invalid();
            for (var i = 0; i < read; i++)
            {
                // SetLength(0) reuses the buffer; Line decodes only up to Length, so older bytes
                // beyond it are never read.
                if (buffer[i] == '\n') { yield return Line(line); line.SetLength(0); }
                else { line.WriteByte(buffer[i]); if (line.Length > 192 * 1024) throw Invalid(); }
            }
        }
    }

    /// <summary>
    /// The encoder is built to throw on invalid bytes, so malformed UTF-8 raises an exception
    /// instead of being silently replaced.
    /// </summary>
    private static string Line(MemoryStream line) => new UTF8Encoding(false, true).GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');

    /// <summary>
    /// Yields null, never an exception, for a missing, non-numeric, non-Int32, negative or
    /// over-10,000,000 value.
    /// </summary>
    private static int? Count(JsonElement root, string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= 0 && n <= 10000000 ? n : null;

    /// <summary>
    /// 401 and 403 map to authentication, 429 to rate-limit, 400 and 404 to model, and anything
    /// else, such as 500 or 503, to provider.
    /// </summary>
    private static WorkspaceInferenceException HttpError(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new("inference-authentication", "The gateway rejected the server-side credential. Ask the operator to check its reference and model access."),
        HttpStatusCode.TooManyRequests => new("inference-rate-limit", "The gateway or provider reached a rate or budget limit. Your draft is preserved; retry later."),
        HttpStatusCode.BadRequest or HttpStatusCode.NotFound => new("inference-model", "The gateway rejected the model or tool request. Check the alias and compatible tool-calling route."),
        _ => new("inference-provider", "The gateway or provider could not complete the request. Your draft is preserved; retry later.")
    };

    /// <summary>
    /// One error is shared by every size limit and shape check, so callers see a single
    /// inference-response code.
    /// </summary>
    private static WorkspaceInferenceException Invalid() => new("inference-response", "The gateway response was malformed or exceeded its bounds. No generated edit was applied.");
}
