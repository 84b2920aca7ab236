/*
 * Lets scripts use MongoDB through async members that an implementation supplies, and through
 * synchronous default members that take request objects holding JSON text. Each synchronous member
 * parses that text into JsonElement values with Json, reads the database from the connection
 * string with Database, and blocks on the matching async member. UpdateMany, DeleteMany and
 * DropCollection first demand their confirmation flag. The Serialize members go the other way:
 * they turn a script value into JSON text of the shape the request properties hold.
 */
using System.Text.Json;
using Talletix.Scripting.Contracts;

namespace Talletix.Scripting;

/// <summary>
/// MongoDB for scripts. The async members take the connection string and database; filters and
/// documents are any JSON-serializable value. The synchronous request members below serve engines
/// without async calls (Janet): they read the database from the connection string's path, guard
/// the whole-collection writes, and forward to the async members.
/// </summary>
public interface IMongodbScriptService
{
    /// <summary>
    /// An implementation must provide these members. Each request member below ends in one of them
    /// and blocks with GetAwaiter().GetResult(), which rethrows the task's exception unwrapped
    /// rather than as an AggregateException.
    /// </summary>
    Task<List<object>> FindAsync(string connectionString, string database, string collection, object? filter, object? options = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> FindOneAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> InsertOneAsync(string connectionString, string database, string collection, object document, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> InsertManyAsync(string connectionString, string database, string collection, object documents, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> UpdateOneAsync(string connectionString, string database, string collection, object? filter, object update, bool upsert = false, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> UpdateManyAsync(string connectionString, string database, string collection, object? filter, object update, bool upsert = false, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> DeleteOneAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> DeleteManyAsync(string connectionString, string database, string collection, object? filter, CancellationToken cancellationToken = default);
    Task<double> CountDocumentsAsync(string connectionString, string database, string collection, object? filter = null, CancellationToken cancellationToken = default);
    Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default);
    Task<string[]> ListCollectionsAsync(string connectionString, string database, CancellationToken cancellationToken = default);
    Task<List<object>> AggregateAsync(string connectionString, string database, string collection, object pipeline, CancellationToken cancellationToken = default);
    /// <summary>
    /// options may hold unique (bool), name (string) and expireAfterSeconds (number).
    /// </summary>
    Task<string> CreateIndexAsync(string connectionString, string database, string collection, object keys, object? options = null, CancellationToken cancellationToken = default);
    Task<bool> DropCollectionAsync(string connectionString, string database, string collection, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> ReplaceOneAsync(string connectionString, string database, string collection, object? filter, object replacement, bool upsert = false, CancellationToken cancellationToken = default);
    Task<List<object>> DistinctAsync(string connectionString, string database, string collection, string fieldName, object? filter = null, CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> BulkWriteAsync(string connectionString, string database, string collection, object operations, CancellationToken cancellationToken = default);
    void ClearCache(string? connectionString = null);

    /// <summary>
    /// All four option keys are always present. Skip and limit stay null when unset, and sort and
    /// projection are parsed only when given, otherwise null. A missing or blank filter is sent as
    /// the empty filter {}.
    /// </summary>
    List<object> Find(MongodbQueryRequest request, string connectionString, CancellationToken cancellationToken = default)
        => FindAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), new Dictionary<string, object>
        {
            ["skip"] = request.Skip!, ["limit"] = request.Limit!,
            ["sort"] = request.SortJson is null ? null! : Json(request.SortJson),
            ["projection"] = request.ProjectJson is null ? null! : Json(request.ProjectJson),
        }, cancellationToken).GetAwaiter().GetResult();

    Dictionary<string, object>? FindOne(MongodbQueryRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // Reuses Find with Limit 1 instead of FindOneAsync, keeping the filter and projection. The
        // as cast turns a first result that is not a Dictionary<string, object> into a miss.
        var found = Find(new MongodbQueryRequest
        {
            CollectionName = request.CollectionName, FilterJson = request.FilterJson, ProjectJson = request.ProjectJson, Limit = 1
        }, connectionString, cancellationToken).FirstOrDefault() as Dictionary<string, object>;
        // A miss gives null, or a KeyNotFoundException naming the collection when
        // ThrowWhenNotFound is set.
        return found ?? (request.ThrowWhenNotFound
            ? throw new KeyNotFoundException($"No document in '{request.CollectionName}' matches the filter.")
            : null);
    }

    /// <summary>
    /// InsertOne, InsertMany and UpdateOne pass the parsed JSON straight on; the shape and
    /// emptiness checks of the Serialize members are not repeated here.
    /// </summary>
    Dictionary<string, object> InsertOne(MongodbDocumentWriteRequest request, string connectionString, CancellationToken cancellationToken = default)
        => InsertOneAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.DocumentJson), cancellationToken).GetAwaiter().GetResult();
    Dictionary<string, object> InsertMany(MongodbArrayWriteRequest request, string connectionString, CancellationToken cancellationToken = default)
        => InsertManyAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.DocumentsJson), cancellationToken).GetAwaiter().GetResult();
    Dictionary<string, object> UpdateOne(MongodbUpdateRequest request, string connectionString, CancellationToken cancellationToken = default)
        => UpdateOneAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), Json(request.UpdateJson), request.Upsert, cancellationToken).GetAwaiter().GetResult();

    Dictionary<string, object> UpdateMany(MongodbUpdateRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // IsEmpty counts a missing, blank or {} filter as empty, so each of these needs
        // AllowUpdateAll, while a filter such as {"status":"old"} passes. The refusal comes before
        // UpdateManyAsync is called, so nothing reaches the server.
        if (IsEmpty(request.FilterJson) && !request.AllowUpdateAll)
            throw new InvalidOperationException("updateMany with an empty filter changes every document; pass allowUpdateAll to confirm.");
        return UpdateManyAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), Json(request.UpdateJson), request.Upsert, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Unlike DeleteMany, no confirmation is asked here, even for an empty filter.
    /// </summary>
    Dictionary<string, object> DeleteOne(MongodbDeleteRequest request, string connectionString, CancellationToken cancellationToken = default)
        => DeleteOneAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), cancellationToken).GetAwaiter().GetResult();

    Dictionary<string, object> DeleteMany(MongodbDeleteRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // Same rule as UpdateMany, with AllowAll as the flag: FilterJson "{}" with AllowAll false
        // throws InvalidOperationException.
        if (IsEmpty(request.FilterJson) && !request.AllowAll)
            throw new InvalidOperationException("deleteMany with an empty filter deletes every document; pass allowAll to confirm.");
        return DeleteManyAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A missing filter is passed on as the parsed element {}, never as null.
    /// </summary>
    double CountDocuments(MongodbCountRequest request, string connectionString, CancellationToken cancellationToken = default)
        => CountDocumentsAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), cancellationToken).GetAwaiter().GetResult();
    string[] ListDatabases(MongodbConnectionRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListDatabasesAsync(connectionString, cancellationToken).GetAwaiter().GetResult();
    string[] ListCollections(MongodbConnectionRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ListCollectionsAsync(connectionString, Database(connectionString), cancellationToken).GetAwaiter().GetResult();
    List<object> Aggregate(MongodbAggregateRequest request, string connectionString, CancellationToken cancellationToken = default)
        => AggregateAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.Pipeline), cancellationToken).GetAwaiter().GetResult();

    string CreateIndex(MongodbCreateIndexRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // The unique key is always sent, even when false; name and expireAfterSeconds are added
        // only when set. Unique true with IndexName "by_sku" and no expiry gives {unique: true,
        // name: "by_sku"}.
        var options = new Dictionary<string, object> { ["unique"] = request.Unique };
        if (request.IndexName is not null) options["name"] = request.IndexName;
        if (request.ExpireAfterSeconds is int seconds) options["expireAfterSeconds"] = seconds;
        return CreateIndexAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.KeysJson), options, cancellationToken).GetAwaiter().GetResult();
    }

    bool DropCollection(MongodbDropCollectionRequest request, string connectionString, CancellationToken cancellationToken = default)
    {
        // The flag is checked for every collection, before any database call.
        if (!request.AllowDrop)
            throw new InvalidOperationException($"dropCollection deletes '{request.CollectionName}' and all its documents; pass allowDrop to confirm.");
        return DropCollectionAsync(connectionString, Database(connectionString), request.CollectionName, cancellationToken).GetAwaiter().GetResult();
    }

    Dictionary<string, object> ReplaceOne(MongodbReplaceRequest request, string connectionString, CancellationToken cancellationToken = default)
        => ReplaceOneAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.FilterJson), Json(request.ReplacementJson), request.Upsert, cancellationToken).GetAwaiter().GetResult();
    /// <summary>
    /// The field name goes on as plain text, and a missing filter becomes {}.
    /// </summary>
    List<object> Distinct(MongodbDistinctRequest request, string connectionString, CancellationToken cancellationToken = default)
        => DistinctAsync(connectionString, Database(connectionString), request.CollectionName, request.Field, Json(request.FilterJson), cancellationToken).GetAwaiter().GetResult();
    Dictionary<string, object> BulkWrite(MongodbBulkWriteRequest request, string connectionString, CancellationToken cancellationToken = default)
        => BulkWriteAsync(connectionString, Database(connectionString), request.CollectionName, Json(request.RequestsJson), cancellationToken).GetAwaiter().GetResult();

    /// <summary>
    /// A document as JSON; null counts as empty, and an empty document is refused unless
    /// allowEmpty (filters may be empty, updates may not).
    /// </summary>
    string SerializeDocument(object? value, bool allowEmpty = false)
    {
        // A null value stands for an empty document. So SerializeDocument(null) throws the
        // emptiness error, while SerializeDocument(null, allowEmpty: true) returns "{}". Arrays,
        // strings and numbers fail the object check.
        var element = JsonSerializer.SerializeToElement(value ?? new Dictionary<string, object>());
        if (element.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("A MongoDB document must be a table/object.");
        if (!allowEmpty && !element.EnumerateObject().Any())
            throw new ArgumentException("A MongoDB document must not be empty.");
        return element.GetRawText();
    }

    string SerializeDocumentArray(object value) => SerializeArray(value, "documents");
    string SerializeAggregatePipeline(object? value) => SerializeArray(value, "pipeline");
    string SerializeBulkWriteRequests(object value) => SerializeArray(value, "requests");

    /// <summary>
    /// Only the top-level kind is checked, not the items. A null value serializes to JSON null and
    /// so throws, for example "MongoDB pipeline must be an array."
    /// </summary>
    private static string SerializeArray(object? value, string what)
    {
        var element = JsonSerializer.SerializeToElement(value);
        return element.ValueKind == JsonValueKind.Array ? element.GetRawText() : throw new ArgumentException($"MongoDB {what} must be an array.");
    }

    /// <summary>
    /// Null or whitespace becomes {}; any other text must be valid JSON, or JsonException is
    /// thrown. "[]" parses to an array element, which is how pipelines and document lists reach the
    /// async members.
    /// </summary>
    private static JsonElement Json(string? json) => JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(json) ? "{}" : json);

    /// <summary>
    /// Only an object with no properties counts as empty. An array or other non-object filter is
    /// not empty by this test, so it passes the confirmation guards.
    /// </summary>
    private static bool IsEmpty(string? filterJson) => Json(filterJson) is { ValueKind: JsonValueKind.Object } e && !e.EnumerateObject().Any();

    /// <summary>
    /// The database named in the connection string's path, as in mongodb://host:27017/shop.
    /// </summary>
    private static string Database(string connectionString)
    {
        // Searching from just past "://" skips the scheme's own slashes; with no scheme the search
        // starts at 0.
        var afterScheme = connectionString.IndexOf("://", StringComparison.Ordinal);
        var slash = connectionString.IndexOf('/', afterScheme < 0 ? 0 : afterScheme + 3);
        var database = slash < 0 ? "" : connectionString[(slash + 1)..].Split('?')[0];
        return database.Length > 0
            ? Uri.UnescapeDataString(database)
            : throw new ArgumentException("The MongoDB connection string must name a database, as in mongodb://host:27017/mydb.");
    }
}
