/*
 * Wraps an Elasticsearch cluster for scripting callers: reachability checks, a diagnostic report,
 * index create and delete, single-document put and get, chunked bulk indexing and raw search.
 * Every operation that talks to the cluster first resolves a client from a process-wide static
 * cache keyed by the connection's CacheKey, building and storing one on a miss. DiagnoseAsync
 * always rebuilds the client, and InvalidateCache drops entries. Calls that carry caller-supplied
 * JSON go through the low-level transport with string bodies, while ping, info, exists, delete and
 * plain create use typed APIs. Transport failures become InvalidOperationException messages built
 * by FormatElasticsearchFailure from the status, the parsed error body and transport details, each
 * piece flattened and capped at 500 characters.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Elastic.Clients.Elasticsearch;
using Elastic.Transport;

namespace Talletix.Scripting.Elasticsearch;

/// <summary>
/// Implementation of Elasticsearch operations using the official Elastic.Clients.Elasticsearch SDK.
/// </summary>
public sealed class ElasticsearchScriptService : IElasticsearchScriptService
{
    /// <summary>
    /// Static, so every instance shares one client per CacheKey. If two threads miss at the same
    /// time, each may build a client, and the last indexer assignment in ResolveClient is the one
    /// kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ElasticsearchClient> ClientCache = new();

    public async Task<bool> PingAsync(
        ElasticsearchConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException when no client can be built. A failed ping falls back
        // to the info call, so true means either endpoint answered with a valid response.
        var client = ResolveClientOrThrow(connection);
        var ping = await client.PingAsync(cancellationToken);
        if (ping.IsValidResponse)
            return true;

        var info = await client.InfoAsync(cancellationToken);
        return info.IsValidResponse;
    }

    public async Task<Dictionary<string, object?>> DiagnoseAsync(
        ElasticsearchConnectionOptions connection,
        string connectionName,
        CancellationToken cancellationToken = default)
    {
        // Every flag starts out false so that an early return still carries the same keys. The URL
        // passes through RedactUrl, so credentials and the query string never reach the report.
        var result = new Dictionary<string, object?>
        {
            ["connectionName"] = connectionName,
            ["success"] = false,
            ["ping"] = false,
            ["info"] = false,
            ["url"] = RedactUrl(connection.Url),
            ["hasAuthentication"] = connection.HasAuthentication,
            ["skipCertificateValidation"] = connection.SkipCertificateValidation
        };

        // forceRefresh discards any cached client so that changed settings are tested. A
        // construction error is reported in the dictionary instead of being thrown.
        var (client, clientError) = ResolveClient(connection, forceRefresh: true);
        if (client == null)
        {
            result["error"] = clientError;
            return result;
        }

        try
        {
            var ping = await client.PingAsync(cancellationToken);
            result["ping"] = ping.IsValidResponse;
            AddResponseDiagnostics(result, "ping", ping);

            // Info is requested even when the ping failed, so the report holds diagnostics for
            // both calls.
            var info = await client.InfoAsync(cancellationToken);
            result["info"] = info.IsValidResponse;
            AddResponseDiagnostics(result, "info", info);

            // Cluster identity fields are added only when info succeeded, so they are missing from
            // the dictionary rather than null on failure.
            if (info.IsValidResponse)
            {
                result["name"] = info.Name;
                result["clusterName"] = info.ClusterName;
                result["clusterUuid"] = info.ClusterUuid;
                result["version"] = info.Version.Number;
                result["tagline"] = info.Tagline;
            }

            // This matches PingAsync: either valid response counts as success.
            result["success"] = ping.IsValidResponse || info.IsValidResponse;
            if (result["success"] is false && !result.ContainsKey("error"))
            {
                // Candidates are tried in order: server reasons first, then transport exception
                // messages, then debug dumps. If ping has no server error but info has reason
                // "security_exception", that reason is stored.
                result["error"] = FirstNonEmpty(
                    ping.ElasticsearchServerError?.Error?.Reason,
                    info.ElasticsearchServerError?.Error?.Reason,
                    ping.ApiCallDetails?.OriginalException?.Message,
                    info.ApiCallDetails?.OriginalException?.Message,
                    info.DebugInformation,
                    ping.DebugInformation);
            }
        }
        catch (Exception ex)
        {
            // Catches any exception, including cancellation, and records its type and message
            // instead of rethrowing it.
            result["success"] = false;
            result["exceptionType"] = ex.GetType().FullName;
            result["error"] = ex.Message;
        }

        return result;
    }

    public async Task<Dictionary<string, object?>> InfoAsync(
        ElasticsearchConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        var info = await client.InfoAsync(cancellationToken);

        // The message carries the server's reason when one was parsed, and otherwise the client's
        // debug information.
        if (!info.IsValidResponse)
            throw new InvalidOperationException(
                $"Failed to get info: {info.ElasticsearchServerError?.Error?.Reason ?? info.DebugInformation}");

        return new Dictionary<string, object?>
        {
            ["name"] = info.Name,
            ["clusterName"] = info.ClusterName,
            ["clusterUuid"] = info.ClusterUuid,
            ["version"] = info.Version.Number,
            ["tagline"] = info.Tagline
        };
    }

    public async Task<bool> CreateIndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string? mappingJson = null,
        CancellationToken cancellationToken = default)
    {
        // Returns false only when the index already exists. Every creation failure throws instead.
        var client = ResolveClientOrThrow(connection);

        // Check if index already exists
        var existsResponse = await client.Indices.ExistsAsync(indexName, cancellationToken);
        if (existsResponse.Exists)
            return false;

        // The mapping JSON is sent unchanged as the whole body of PUT /{indexName}, so it must
        // have the shape of a create-index request body, such as top-level "settings" or
        // "mappings" objects.
        if (!string.IsNullOrEmpty(mappingJson))
        {
            // Escape hatch: use low-level client to send raw mapping JSON
            var endpoint = new EndpointPath(Elastic.Transport.HttpMethod.PUT, indexName);
            var response = await client.Transport.RequestAsync<StringResponse>(
                endpoint, PostData.String(mappingJson), null, null, cancellationToken);

            // Success is judged by HTTP status alone, because the StringResponse body is not
            // parsed here.
            if (!response.ApiCallDetails.HasSuccessfulStatusCode)
                throw new InvalidOperationException(
                    FormatTransportFailure($"Failed to create index '{indexName}'", response));

            return true;
        }

        // With no mapping, the index is created with the cluster's defaults.
        var createResponse = await client.Indices.CreateAsync(indexName, cancellationToken);
        if (!createResponse.IsValidResponse)
            throw new InvalidOperationException(
                $"Failed to create index '{indexName}': {createResponse.ElasticsearchServerError?.Error?.Reason ?? createResponse.DebugInformation}");

        return true;
    }

    public async Task<bool> DeleteIndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        var response = await client.Indices.DeleteAsync(indexName, cancellationToken);
        // Any invalid response, including a missing index, yields false rather than an exception.
        return response.IsValidResponse;
    }

    public async Task<bool> IndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string id,
        string documentJson,
        CancellationToken cancellationToken = default)
    {
        // The id is percent-escaped so that characters such as '/' or '?' stay inside one path
        // segment. The index name is inserted as given. A PUT with an explicit id creates the
        // document or replaces it.
        var client = ResolveClientOrThrow(connection);

        // Escape hatch: use low-level client with raw JSON string for maximum flexibility
        var endpoint = new EndpointPath(Elastic.Transport.HttpMethod.PUT, $"{indexName}/_doc/{Uri.EscapeDataString(id)}");
        var response = await client.Transport.RequestAsync<StringResponse>(
            endpoint, PostData.String(documentJson), null, null, cancellationToken);

        if (!response.ApiCallDetails.HasSuccessfulStatusCode)
            throw new InvalidOperationException(
                FormatTransportFailure($"Failed to index document '{id}'", response));

        return true;
    }

    public async Task<string?> GetAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string id,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        // Uses the same path layout as IndexAsync, with the id escaped in the same way, so both
        // calls address the same document.
        var endpoint = new EndpointPath(Elastic.Transport.HttpMethod.GET, $"{indexName}/_doc/{Uri.EscapeDataString(id)}");
        var response = await client.Transport.RequestAsync<StringResponse>(
            endpoint, null, null, null, cancellationToken);

        // Any non-success status, such as 404 for a missing document, and an empty body both give
        // null rather than an error.
        if (!response.ApiCallDetails.HasSuccessfulStatusCode || string.IsNullOrEmpty(response.Body))
            return null;

        // Extract _source from the JSON response
        try
        {
            // Returns the raw JSON text of _source. A response without _source, or one that does
            // not parse, falls through to null because the catch swallows every exception.
            using var doc = JsonDocument.Parse(response.Body);
            if (doc.RootElement.TryGetProperty("_source", out var source))
                return source.GetRawText();
        }
        catch
        {
            // If parsing fails, return null
        }

        return null;
    }

    public async Task<(int totalItems, int successfulItems, int failedItems)> BulkAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string jsonArrayString,
        int chunkSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Deserialize throws JsonException on malformed input before any request is sent. Valid
        // JSON that is not an array is rejected as an ArgumentException.
        var client = ResolveClientOrThrow(connection);

        // Parse the JSON array
        var jsonArray = JsonSerializer.Deserialize<JsonElement>(jsonArrayString);
        if (jsonArray.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("bulk requires a JSON array of documents");

        var totalItems = jsonArray.GetArrayLength();
        if (totalItems == 0)
            return (0, 0, 0);

        var successfulItems = 0;
        var failedItems = 0;

        // Builds the NDJSON bulk body. Each document gets an {"index":{}} action line with no _id,
        // so Elasticsearch assigns ids and the target index comes from the URL. Because every
        // document line ends in '\n', the payload ends with the newline the bulk API requires.
        var sb = new StringBuilder();
        var currentChunkItems = 0;

        foreach (var doc in jsonArray.EnumerateArray())
        {
            sb.Append("{\"index\":{}}\n");
            sb.Append(doc.GetRawText());
            sb.Append('\n');

            currentChunkItems++;

            // For 2500 documents and a chunkSize of 1000, chunks of 1000 and 1000 are sent here,
            // and the remaining 500 are sent after the loop. A chunkSize of zero or less meets
            // this test after every document, so each document becomes its own request.
            if (currentChunkItems >= chunkSize)
            {
                (int chunkSuccess, int chunkFailed) = await DispatchBulkChunk(client, indexName, sb.ToString(), cancellationToken);
                successfulItems += chunkSuccess;
                failedItems += chunkFailed;

                // The builder is reused across chunks, so it must be cleared together with the
                // counter or the next request would resend earlier documents.
                sb.Clear();
                currentChunkItems = 0;
            }
        }

        if (currentChunkItems > 0)
        {
            (int chunkSuccess, int chunkFailed) = await DispatchBulkChunk(client, indexName, sb.ToString(), cancellationToken);
            successfulItems += chunkSuccess;
            failedItems += chunkFailed;
        }

        // totalItems is the array length and is not recomputed. It can exceed successes plus
        // failures when a chunk's response body was empty or unparsable, or when items lacked an
        // "index" entry.
        return (totalItems, successfulItems, failedItems);
    }

    private static async Task<(int Success, int Failed)> DispatchBulkChunk(
        ElasticsearchClient client,
        string indexName,
        string payload,
        CancellationToken cancellationToken)
    {
        // A non-success status throws, so earlier chunks that were already indexed stay indexed,
        // but their counts are lost to the caller.
        var successes = 0;
        var failures = 0;

        var endpoint = new EndpointPath(Elastic.Transport.HttpMethod.POST, $"{indexName}/_bulk");
        var response = await client.Transport.RequestAsync<StringResponse>(
            endpoint, PostData.String(payload), null, null, cancellationToken);

        if (!response.ApiCallDetails.HasSuccessfulStatusCode)
            throw new InvalidOperationException(
                FormatTransportFailure("Bulk operation failed", response));

        if (string.IsNullOrEmpty(response.Body))
            return (successes, failures);

        // A parse failure leaves the counts at whatever had been tallied, possibly zero, instead
        // of throwing after the chunk was already accepted.
        try
        {
            using var bulkResponseDoc = JsonDocument.Parse(response.Body);
            var bulkRoot = bulkResponseDoc.RootElement;

            // Elasticsearch sets "errors" to true when any item failed. Only then are the items
            // inspected one by one; otherwise every item counts as a success.
            var hasErrors = bulkRoot.TryGetProperty("errors", out var errorsProp)
                            && errorsProp.ValueKind == JsonValueKind.True;

            if (bulkRoot.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                if (!hasErrors)
                {
                    successes += items.GetArrayLength();
                }
                else
                {
                    // An item counts as failed when its "index" result has an "error" property.
                    // Items without an "index" key are counted as neither.
                    foreach (var item in items.EnumerateArray())
                    {
                        if (item.TryGetProperty("index", out var indexResult))
                        {
                            if (indexResult.TryGetProperty("error", out _))
                                failures++;
                            else
                                successes++;
                        }
                    }
                }
            }
        }
        catch
        {
            // If parsing fails, report what was counted so far
        }

        return (successes, failures);
    }

    /// <summary>
    /// Executes a DSL Search query.
    /// </summary>
    public async Task<string?> SearchAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string queryJson,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        // This check runs after client resolution, so a client that cannot be built is reported
        // before an empty query.
        if (string.IsNullOrWhiteSpace(queryJson))
            throw new ArgumentException("queryDsl cannot be empty.");

        // Use the low-level client so the JSON isn't misinterpreted as serialised .NET objects.
        var endpoint = new EndpointPath(Elastic.Transport.HttpMethod.POST, $"{indexName}/_search");
        var response = await client.Transport.RequestAsync<StringResponse>(
            endpoint, PostData.String(queryJson), null, null, cancellationToken);

        if (!response.ApiCallDetails.HasSuccessfulStatusCode)
            throw new InvalidOperationException(
                FormatTransportFailure("Search operation failed", response));

        // The raw response body is returned as is, and the caller parses hits and aggregations
        // itself.
        return response.Body;
    }

    /// <summary>
    /// Clears the cached client(s) so new settings take effect on the next call.
    /// </summary>
    public void InvalidateCache(string? cacheKey = null)
    {
        // A key removes one client; null empties the whole shared cache. The next call for that
        // connection builds a fresh client.
        if (cacheKey is not null)
            ClientCache.TryRemove(cacheKey, out _);
        else
            ClientCache.Clear();
    }

    private ElasticsearchClient ResolveClientOrThrow(ElasticsearchConnectionOptions connection)
    {
        var (client, error) = ResolveClient(connection);
        if (client == null)
            throw new InvalidOperationException(error);
        return client;
    }

    /// <summary>
    /// With forceRefresh, a cached entry is removed before rebuilding, so a failed rebuild leaves
    /// no client cached for that key.
    /// </summary>
    private static (ElasticsearchClient? Client, string? Error) ResolveClient(
        ElasticsearchConnectionOptions connection,
        bool forceRefresh = false)
    {
        if (ClientCache.TryGetValue(connection.CacheKey, out var cached))
        {
            if (!forceRefresh)
                return (cached, null);

            ClientCache.TryRemove(connection.CacheKey, out _);
        }

        try
        {
            // new Uri throws UriFormatException for a relative or malformed URL. The catch turns
            // that into the error half of the tuple, and nothing is cached.
            var settings = new ElasticsearchClientSettings(new Uri(connection.Url));

            if (connection.SkipCertificateValidation)
            {
                // AllowAll makes the client accept any server certificate for this connection.
                settings.ServerCertificateValidationCallback(CertificateValidations.AllowAll);
            }

            // Set authentication from API key or username/password
            if (!string.IsNullOrEmpty(connection.ApiKey))
            {
                settings.Authentication(new ApiKey(connection.ApiKey));
            }
            else if (!string.IsNullOrEmpty(connection.Username) && !string.IsNullOrEmpty(connection.Password))
            {
                settings.Authentication(new BasicAuthentication(connection.Username, connection.Password));
            }

            var client = new ElasticsearchClient(settings);
            ClientCache[connection.CacheKey] = client;
            return (client, null);
        }
        catch (Exception ex)
        {
            // The message names the CacheKey rather than the URL.
            return (null, $"Failed to create Elasticsearch client from '{connection.CacheKey}': {ex.Message}");
        }
    }

    private static string FormatTransportFailure(string operation, StringResponse response)
    {
        var details = response.ApiCallDetails;
        // ApiCallDetails is null-checked, so a missing value only drops the status and transport
        // parts from the message.
        return FormatElasticsearchFailure(
            operation,
            details?.HttpStatusCode,
            response.Body,
            details?.OriginalException?.Message,
            details?.DebugInformation);
    }

    internal static string FormatElasticsearchFailure(
        string operation,
        int? statusCode,
        string? responseBody,
        string? originalExceptionMessage,
        string? debugInformation)
    {
        // With status 400 and the body {"error":{"type":"x","reason":"y"}}, this returns "Bulk
        // operation failed: status=400; type=x; reason=y". When there are no parts at all, the
        // bare operation text is returned.
        var parts = new List<string>();

        if (statusCode.HasValue)
            parts.Add($"status={statusCode.Value}");

        AddErrorBodyDiagnostics(parts, responseBody);

        var transportDiagnostic = FirstNonEmpty(originalExceptionMessage, debugInformation);
        if (!string.IsNullOrWhiteSpace(transportDiagnostic))
            parts.Add($"transport={TrimDiagnostic(transportDiagnostic)}");

        return parts.Count == 0
            ? operation
            : $"{operation}: {string.Join("; ", parts)}";
    }

    internal static string RedactUrl(string url)
    {
        // A string that is not an absolute URI is returned unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        var builder = new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Query = string.Empty
        };
        return builder.Uri.ToString();
    }

    private static void AddErrorBodyDiagnostics(List<string> parts, string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return;

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (!document.RootElement.TryGetProperty("error", out var error))
                return;

            // Some error bodies carry "error" as a plain string instead of an object, and that
            // string is used as is.
            if (error.ValueKind == JsonValueKind.String)
            {
                AddPart(parts, "error", error.GetString());
                return;
            }

            if (error.ValueKind != JsonValueKind.Object)
                return;

            AddPart(parts, "type", GetStringProperty(error, "type"));
            AddPart(parts, "reason", GetStringProperty(error, "reason"));

            if (error.TryGetProperty("root_cause", out var rootCauses) && rootCauses.ValueKind == JsonValueKind.Array)
            {
                // The index counts only the object entries, because non-objects are skipped before
                // the increment. An object with neither type nor reason still advances the index,
                // so the numbers follow the array order of the object entries.
                var index = 0;
                foreach (var cause in rootCauses.EnumerateArray())
                {
                    if (cause.ValueKind != JsonValueKind.Object)
                        continue;

                    var type = GetStringProperty(cause, "type");
                    var reason = GetStringProperty(cause, "reason");
                    var diagnostic = JoinTypeAndReason(type, reason);
                    if (!string.IsNullOrWhiteSpace(diagnostic))
                        AddPart(parts, $"rootCause[{index}]", diagnostic);
                    index++;
                }
            }

            // Only the first level of caused_by is read. Deeper nested causes are ignored.
            if (error.TryGetProperty("caused_by", out var causedBy) && causedBy.ValueKind == JsonValueKind.Object)
            {
                AddPart(parts, "causedBy", JoinTypeAndReason(
                    GetStringProperty(causedBy, "type"),
                    GetStringProperty(causedBy, "reason")));
            }
        }
        catch (JsonException)
        {
            // Error payloads may be text/plain or proxy-generated; status/transport is still useful.
        }
    }

    private static string? GetStringProperty(JsonElement element, string propertyName)
    {
        // Returns null when the property is missing or is not a JSON string, such as a number or
        // null.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string? JoinTypeAndReason(string? type, string? reason)
    {
        // Type "a" with reason "b" gives "a: b", type only gives "a", and reason only gives "b".
        // With neither, the result is null or blank, and AddPart then skips it.
        if (string.IsNullOrWhiteSpace(type))
            return reason;

        return string.IsNullOrWhiteSpace(reason)
            ? type
            : $"{type}: {reason}";
    }

    private static void AddPart(List<string> parts, string name, string? value)
    {
        // Blank values add nothing, so the missing fields of a sparse error body leave no empty
        // "name=" entries.
        if (!string.IsNullOrWhiteSpace(value))
            parts.Add($"{name}={TrimDiagnostic(value)}");
    }

    private static string TrimDiagnostic(string value)
    {
        // Line breaks become spaces so that each part stays on one line. A 620-character value is
        // cut to its first 500 characters plus "...", 503 characters in all.
        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 500
            ? normalized
            : normalized[..500] + "...";
    }

    private static void AddResponseDiagnostics(Dictionary<string, object?> result, string prefix, object response)
    {
        // Ping and info responses are different types, so their members are bound at runtime
        // through dynamic. A response lacking one of these members would throw
        // RuntimeBinderException.
        dynamic dynamicResponse = response;
        var apiDetails = dynamicResponse.ApiCallDetails;
        var statusCode = apiDetails?.HttpStatusCode;
        // The pattern matches only a non-null int, so a response without a status code adds no
        // StatusCode key.
        if (statusCode is int code)
            result[$"{prefix}StatusCode"] = code;

        if (apiDetails?.OriginalException != null)
        {
            result[$"{prefix}ExceptionType"] = apiDetails.OriginalException.GetType().FullName;
            result[$"{prefix}Exception"] = apiDetails.OriginalException.Message;
        }

        if (!string.IsNullOrWhiteSpace(dynamicResponse.ElasticsearchServerError?.Error?.Reason))
        {
            result[$"{prefix}ServerError"] = dynamicResponse.ElasticsearchServerError.Error.Reason;
        }

        // Assigning the value to string? converts the dynamic value for the blank check. The
        // dictionary then receives the property read again.
        string? debugInformation = dynamicResponse.DebugInformation;
        if (!string.IsNullOrWhiteSpace(debugInformation))
            result[$"{prefix}DebugInformation"] = dynamicResponse.DebugInformation;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, or null when every value is
        // blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
}
