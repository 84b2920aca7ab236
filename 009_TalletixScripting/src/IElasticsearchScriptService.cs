/*
 * Describes the Elasticsearch operations open to scripts: connectivity, diagnostics, index
 * management, single-document reads and writes, bulk loading and search. No member holds a
 * connection; each one is handed its ElasticsearchConnectionOptions on every call. Documents,
 * mappings and queries are exchanged as JSON strings rather than typed objects. Every asynchronous
 * member takes an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

public interface IElasticsearchScriptService
{
    Task<bool> PingAsync(ElasticsearchConnectionOptions connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// DiagnoseAsync also takes a connection name next to the options, and it reports through a
    /// string-keyed dictionary whose values may be null.
    /// </summary>
    Task<Dictionary<string, object?>> DiagnoseAsync(
        ElasticsearchConnectionOptions connection,
        string connectionName,
        CancellationToken cancellationToken = default);

    Task<Dictionary<string, object?>> InfoAsync(
        ElasticsearchConnectionOptions connection,
        CancellationToken cancellationToken = default);

    Task<bool> CreateIndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string? mappingJson = null,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteIndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        CancellationToken cancellationToken = default);

    Task<bool> IndexAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string id,
        string documentJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is nullable, so callers must handle a null result in place of document JSON.
    /// </summary>
    Task<string?> GetAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// chunkSize defaults to 1000, and the tuple reports the total, indexed and failed counts for
    /// the whole array.
    /// </summary>
    Task<(int totalItems, int successfulItems, int failedItems)> BulkAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string jsonArrayString,
        int chunkSize = 1000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The query goes in as a raw JSON string, and the nullable response comes back as a string for
    /// the caller to parse.
    /// </summary>
    Task<string?> SearchAsync(
        ElasticsearchConnectionOptions connection,
        string indexName,
        string queryJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the only synchronous member, and its cache key is optional with a default of null.
    /// </summary>
    void InvalidateCache(string? cacheKey = null);
}
