/*
 * Wraps the HTML conversion, PostgreSQL, MongoDB, Elasticsearch and S3 integrations by pairing a
 * possibly null host implementation with a capability provider and a fixed integration id. The
 * shared base supplies Ensure, which each data operation calls first: it runs the availability
 * guard for that id and only then returns the inner service. Each operation is a non-async
 * expression body, so the guard runs, and can throw, at the moment of the call, before any Task
 * exists. The wrappers keep no state of their own, so connection strings and options given per
 * call reach the inner service untouched.
 */
namespace Talletix.Scripting;

/// <summary>
/// Wrappers that check the integration's availability before every call and then forward to the
/// host's implementation; an unavailable integration throws InvalidOperationException with the
/// policy's reason. Cache clearing is forwarded without a check.
/// </summary>
public abstract class PolicyAwareScriptService<TService>(TService? inner, IScriptIntegrationCapabilityProvider capabilities, string integrationId)
    where TService : class
{
    /// <summary>
    /// Exposes the inner service without any check, for the cache-clearing methods, so that
    /// clearing never throws when the integration is disabled or no implementation is registered.
    /// </summary>
    protected TService? Inner => inner;

    /// <summary>
    /// Returns a non-null inner service or throws; every forwarding method except cache clearing
    /// starts with this call.
    /// </summary>
    protected TService Ensure()
    {
        // Availability is checked before the null test, so a disabled integration fails with the
        // policy's reason even when no implementation is registered either.
        ScriptIntegrationAvailabilityGuard.EnsureAvailable(capabilities, integrationId);
        // Reached only when the integration is available but the host registered nothing; the
        // message names the id, for example 'postgres'.
        return inner ?? throw new InvalidOperationException($"No implementation is registered for script integration '{integrationId}'.");
    }
}

/// <summary>
/// Uses the id "html"; the same id string keys both the availability check and the error message.
/// </summary>
public class PolicyAwareHtmlConversionService : PolicyAwareScriptService<IHtmlConversionService>, IHtmlConversionService
{
    /// <summary>
    /// Also becomes the service behind HtmlConvert.
    /// </summary>
    public PolicyAwareHtmlConversionService(IHtmlConversionService? inner, IScriptIntegrationCapabilityProvider capabilities)
        : base(inner, capabilities, "html") => HtmlConvert.Use(this);

    /// <summary>
    /// Synchronous, so an unavailable integration throws straight from ToMarkdown; a null options
    /// value is forwarded unchanged.
    /// </summary>
    public string ToMarkdown(string html, HtmlToMarkdownOptions? options = null) => Ensure().ToMarkdown(html, options);
}

/// <summary>
/// Uses the id "postgres"; the wrapper holds no connection, so each call's connection string alone
/// selects the database.
/// </summary>
public class PolicyAwarePostgresScriptService(IPostgresScriptService? inner, IScriptIntegrationCapabilityProvider capabilities)
    : PolicyAwareScriptService<IPostgresScriptService>(inner, capabilities, "postgres"), IPostgresScriptService
{
    /// <summary>
    /// If the integration is unavailable, this throws during the call itself rather than returning
    /// a faulted Task, so a caller that stores the Task without awaiting it still sees the
    /// exception at once.
    /// </summary>
    public Task<List<Dictionary<string, object?>>> QueryAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default) => Ensure().QueryAsync(connectionString, sql, parameters, cancellationToken);
    public Task<Dictionary<string, object?>?> QueryOneAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default) => Ensure().QueryOneAsync(connectionString, sql, parameters, cancellationToken);
    public Task<Dictionary<string, object?>> ExecuteAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default) => Ensure().ExecuteAsync(connectionString, sql, parameters, cancellationToken);
    public Task<object?> ScalarAsync(string connectionString, string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default) => Ensure().ScalarAsync(connectionString, sql, parameters, cancellationToken);
    public Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default) => Ensure().ListDatabasesAsync(connectionString, cancellationToken);
    public Task<string[]> ListSchemasAsync(string connectionString, bool includeSystem = false, CancellationToken cancellationToken = default) => Ensure().ListSchemasAsync(connectionString, includeSystem, cancellationToken);
    public Task<List<Dictionary<string, object?>>> ListTablesAsync(string connectionString, string? schema = null, CancellationToken cancellationToken = default) => Ensure().ListTablesAsync(connectionString, schema, cancellationToken);
    public Task<List<Dictionary<string, object?>>> DescribeTableAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default) => Ensure().DescribeTableAsync(connectionString, table, schema, cancellationToken);
    public Task<List<Dictionary<string, object?>>> ListIndexesAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default) => Ensure().ListIndexesAsync(connectionString, table, schema, cancellationToken);
    public Task<List<Dictionary<string, object?>>> ListConstraintsAsync(string connectionString, string table, string? schema = null, CancellationToken cancellationToken = default) => Ensure().ListConstraintsAsync(connectionString, table, schema, cancellationToken);
    /// <summary>
    /// The whole batch passes a single availability check; the statements themselves are forwarded
    /// in the order given.
    /// </summary>
    public Task<Dictionary<string, object?>> ExecuteBatchAsync(string connectionString, IReadOnlyList<PostgresStatement> statements, CancellationToken cancellationToken = default) => Ensure().ExecuteBatchAsync(connectionString, statements, cancellationToken);
    /// <summary>
    /// Rows and options are handed over as they are; the wrapper neither converts values nor checks
    /// the column count.
    /// </summary>
    public Task<Dictionary<string, object?>> CopyFromAsync(string connectionString, string table, IReadOnlyList<IReadOnlyList<object?>> rows, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default) => Ensure().CopyFromAsync(connectionString, table, rows, options, cancellationToken);
    public Task<List<object?[]>> CopyToAsync(string connectionString, string queryOrTable, PostgresCopyOptions? options = null, CancellationToken cancellationToken = default) => Ensure().CopyToAsync(connectionString, queryOrTable, options, cancellationToken);
    /// <summary>
    /// The returned session is the inner service's own object, so its later QueryAsync,
    /// ExecuteAsync and CommitAsync calls do not pass through Ensure again.
    /// </summary>
    public Task<IPostgresTransactionSession> BeginTransactionAsync(string connectionString, CancellationToken cancellationToken = default) => Ensure().BeginTransactionAsync(connectionString, cancellationToken);
    /// <summary>
    /// Forwards the optional connection string, which may be null, with no availability check; when
    /// no inner service is registered the null-conditional call does nothing.
    /// </summary>
    public void ClearCache(string? connectionString = null) => Inner?.ClearCache(connectionString);
}

/// <summary>
/// Uses the id "mongodb"; every operation takes the connection string, database and collection on
/// each call.
/// </summary>
public class PolicyAwareMongodbScriptService(IMongodbScriptService? inner, IScriptIntegrationCapabilityProvider capabilities)
    : PolicyAwareScriptService<IMongodbScriptService>(inner, capabilities, "mongodb"), IMongodbScriptService
{
    /// <summary>
    /// A null filter is forwarded as null, and what it matches is decided by the inner service.
    /// </summary>
    public Task<List<object>> FindAsync(string connectionString, string database, string collection, object? filter, object? options = null, CancellationToken cancellationToken = default) => Ensure().FindAsync(connectionString, database, collection, filter, options, cancellationToken);
    public Task<Dictionary<string, object>> FindOneAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default) => Ensure().FindOneAsync(connectionString, database, collection, filter, cancellationToken);
    public Task<Dictionary<string, object>> InsertOneAsync(string connectionString, string database, string collection, object document, CancellationToken cancellationToken = default) => Ensure().InsertOneAsync(connectionString, database, collection, document, cancellationToken);
    public Task<Dictionary<string, object>> InsertManyAsync(string connectionString, string database, string collection, object documents, CancellationToken cancellationToken = default) => Ensure().InsertManyAsync(connectionString, database, collection, documents, cancellationToken);
    /// <summary>
    /// The upsert flag defaults to false here and is passed through as given, like the one in
    /// UpdateManyAsync and ReplaceOneAsync.
    /// </summary>
    public Task<Dictionary<string, object>> UpdateOneAsync(string connectionString, string database, string collection, object? filter, object update, bool upsert = false, CancellationToken cancellationToken = default) => Ensure().UpdateOneAsync(connectionString, database, collection, filter, update, upsert, cancellationToken);
    public Task<Dictionary<string, object>> UpdateManyAsync(string connectionString, string database, string collection, object? filter, object update, bool upsert = false, CancellationToken cancellationToken = default) => Ensure().UpdateManyAsync(connectionString, database, collection, filter, update, upsert, cancellationToken);
    public Task<Dictionary<string, object>> DeleteOneAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default) => Ensure().DeleteOneAsync(connectionString, database, collection, filter, cancellationToken);
    public Task<Dictionary<string, object>> DeleteManyAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default) => Ensure().DeleteManyAsync(connectionString, database, collection, filter, cancellationToken);
    public Task<double> CountDocumentsAsync(string connectionString, string database, string collection, object? filter = null, CancellationToken cancellationToken = default) => Ensure().CountDocumentsAsync(connectionString, database, collection, filter, cancellationToken);
    public Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default) => Ensure().ListDatabasesAsync(connectionString, cancellationToken);
    public Task<string[]> ListCollectionsAsync(string connectionString, string database, CancellationToken cancellationToken = default) => Ensure().ListCollectionsAsync(connectionString, database, cancellationToken);
    public Task<List<object>> AggregateAsync(string connectionString, string database, string collection, object pipeline, CancellationToken cancellationToken = default) => Ensure().AggregateAsync(connectionString, database, collection, pipeline, cancellationToken);
    public Task<string> CreateIndexAsync(string connectionString, string database, string collection, object keys, object? options = null, CancellationToken cancellationToken = default) => Ensure().CreateIndexAsync(connectionString, database, collection, keys, options, cancellationToken);
    public Task<bool> DropCollectionAsync(string connectionString, string database, string collection, CancellationToken cancellationToken = default) => Ensure().DropCollectionAsync(connectionString, database, collection, cancellationToken);
    public Task<Dictionary<string, object>> ReplaceOneAsync(string connectionString, string database, string collection, object? filter, object replacement, bool upsert = false, CancellationToken cancellationToken = default) => Ensure().ReplaceOneAsync(connectionString, database, collection, filter, replacement, upsert, cancellationToken);
    public Task<List<object>> DistinctAsync(string connectionString, string database, string collection, string fieldName, object? filter = null, CancellationToken cancellationToken = default) => Ensure().DistinctAsync(connectionString, database, collection, fieldName, filter, cancellationToken);
    public Task<Dictionary<string, object>> BulkWriteAsync(string connectionString, string database, string collection, object operations, CancellationToken cancellationToken = default) => Ensure().BulkWriteAsync(connectionString, database, collection, operations, cancellationToken);
    /// <summary>
    /// Clears the cache without the policy check, so it works while the integration is turned off;
    /// with no inner service it is a no-op.
    /// </summary>
    public void ClearCache(string? connectionString = null) => Inner?.ClearCache(connectionString);
}

/// <summary>
/// Uses the id "elasticsearch"; connections arrive as ElasticsearchConnectionOptions on every call.
/// </summary>
public class PolicyAwareElasticsearchScriptService(IElasticsearchScriptService? inner, IScriptIntegrationCapabilityProvider capabilities)
    : PolicyAwareScriptService<IElasticsearchScriptService>(inner, capabilities, "elasticsearch"), IElasticsearchScriptService
{
    /// <summary>
    /// When the integration is unavailable, this throws instead of returning false, so a false
    /// result always comes from the inner service.
    /// </summary>
    public Task<bool> PingAsync(ElasticsearchConnectionOptions connection, CancellationToken cancellationToken = default) => Ensure().PingAsync(connection, cancellationToken);
    /// <summary>
    /// Diagnosis goes through the same guard, so it cannot be used to probe a disabled integration.
    /// </summary>
    public Task<Dictionary<string, object?>> DiagnoseAsync(ElasticsearchConnectionOptions connection, string connectionName, CancellationToken cancellationToken = default) => Ensure().DiagnoseAsync(connection, connectionName, cancellationToken);
    public Task<Dictionary<string, object?>> InfoAsync(ElasticsearchConnectionOptions connection, CancellationToken cancellationToken = default) => Ensure().InfoAsync(connection, cancellationToken);
    public Task<bool> CreateIndexAsync(ElasticsearchConnectionOptions connection, string indexName, string? mappingJson = null, CancellationToken cancellationToken = default) => Ensure().CreateIndexAsync(connection, indexName, mappingJson, cancellationToken);
    public Task<bool> DeleteIndexAsync(ElasticsearchConnectionOptions connection, string indexName, CancellationToken cancellationToken = default) => Ensure().DeleteIndexAsync(connection, indexName, cancellationToken);
    public Task<bool> IndexAsync(ElasticsearchConnectionOptions connection, string indexName, string id, string documentJson, CancellationToken cancellationToken = default) => Ensure().IndexAsync(connection, indexName, id, documentJson, cancellationToken);
    public Task<string?> GetAsync(ElasticsearchConnectionOptions connection, string indexName, string id, CancellationToken cancellationToken = default) => Ensure().GetAsync(connection, indexName, id, cancellationToken);
    /// <summary>
    /// The default chunk size of 1000 is forwarded unchanged, and one availability check covers the
    /// whole bulk call however many chunks follow.
    /// </summary>
    public Task<(int totalItems, int successfulItems, int failedItems)> BulkAsync(ElasticsearchConnectionOptions connection, string indexName, string jsonArrayString, int chunkSize = 1000, CancellationToken cancellationToken = default) => Ensure().BulkAsync(connection, indexName, jsonArrayString, chunkSize, cancellationToken);
    public Task<string?> SearchAsync(ElasticsearchConnectionOptions connection, string indexName, string queryJson, CancellationToken cancellationToken = default) => Ensure().SearchAsync(connection, indexName, queryJson, cancellationToken);
    /// <summary>
    /// The cache key is optional and is passed through with no check; with no inner service,
    /// nothing happens.
    /// </summary>
    public void InvalidateCache(string? cacheKey = null) => Inner?.InvalidateCache(cacheKey);
}

/// <summary>
/// Uses the id "s3" and implements the same IS3ScriptService contract as the inner service, so
/// either one can stand where the interface is expected.
/// </summary>
public class PolicyAwareS3ScriptService(IS3ScriptService? inner, IScriptIntegrationCapabilityProvider capabilities)
    : PolicyAwareScriptService<IS3ScriptService>(inner, capabilities, "s3"), IS3ScriptService
{
    public Task<IReadOnlyList<S3BucketInfo>> ListBucketsAsync(S3ConnectionOptions connection, CancellationToken cancellationToken = default) => Ensure().ListBucketsAsync(connection, cancellationToken);
    /// <summary>
    /// Like the other bool-returning checks here, this throws when the integration is unavailable
    /// rather than reporting false.
    /// </summary>
    public Task<bool> BucketExistsAsync(S3ConnectionOptions connection, string bucket, CancellationToken cancellationToken = default) => Ensure().BucketExistsAsync(connection, bucket, cancellationToken);
    public Task<IReadOnlyList<S3ObjectInfo>> ListObjectsAsync(S3ConnectionOptions connection, string bucket, S3ListOptions? options = null, CancellationToken cancellationToken = default) => Ensure().ListObjectsAsync(connection, bucket, options, cancellationToken);
    public Task<string?> GetObjectTextAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default) => Ensure().GetObjectTextAsync(connection, bucket, key, cancellationToken);
    public Task<bool> GetObjectAsync(S3ConnectionOptions connection, string bucket, string key, string localPath, CancellationToken cancellationToken = default) => Ensure().GetObjectAsync(connection, bucket, key, localPath, cancellationToken);
    public Task<bool> PutObjectTextAsync(S3ConnectionOptions connection, string bucket, string key, string content, string? contentType = null, CancellationToken cancellationToken = default) => Ensure().PutObjectTextAsync(connection, bucket, key, content, contentType, cancellationToken);
    public Task<bool> PutObjectAsync(S3ConnectionOptions connection, string bucket, string key, string localPath, string? contentType = null, CancellationToken cancellationToken = default) => Ensure().PutObjectAsync(connection, bucket, key, localPath, contentType, cancellationToken);
    public Task<bool> DeleteObjectAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default) => Ensure().DeleteObjectAsync(connection, bucket, key, cancellationToken);
    public Task<bool> ObjectExistsAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default) => Ensure().ObjectExistsAsync(connection, bucket, key, cancellationToken);
    public Task<bool> CreateBucketAsync(S3ConnectionOptions connection, string bucket, string? region = null, CancellationToken cancellationToken = default) => Ensure().CreateBucketAsync(connection, bucket, region, cancellationToken);
    public Task<bool> CopyObjectAsync(S3ConnectionOptions connection, string srcBucket, string srcKey, string dstBucket, string dstKey, CancellationToken cancellationToken = default) => Ensure().CopyObjectAsync(connection, srcBucket, srcKey, dstBucket, dstKey, cancellationToken);
    /// <summary>
    /// URL generation is guarded as well, so a disabled integration hands out no presigned URLs.
    /// </summary>
    public Task<string> GetPresignedUrlAsync(S3ConnectionOptions connection, string bucket, string key, S3PresignedUrlOptions? options = null, CancellationToken cancellationToken = default) => Ensure().GetPresignedUrlAsync(connection, bucket, key, options, cancellationToken);
    /// <summary>
    /// Forwards the cache key without the policy check; with no inner service registered, nothing
    /// happens.
    /// </summary>
    public void InvalidateCache(string? cacheKey = null) => Inner?.InvalidateCache(cacheKey);
}
