/*
 * Gives scripts MongoDB operations through a named saved connection. Each function first reads
 * Service, which applies the access policy and then requires the service. It then serializes
 * filters, updates and other values with the service's own serializers, resolves the connection
 * string from the name, and calls the service synchronously with the script's cancellation token.
 * Argument errors raised while building the request therefore come before connection resolution.
 * Each result is wrapped as a two-element list whose second element is null. Safety flags such as
 * allowAll and allowDrop are only passed on in the request; nothing here checks them.
 */
using System.ComponentModel;
using Talletix.Scripting.Contracts;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.mongodb: MongoDB over the host's IMongodbScriptService, through a connection saved in the
/// secret store (its connection string names the database) and named first in every call. Each
/// call returns [result, null], as Janet's does; failures are thrown.
/// </summary>
[ScriptNamespace("mongodb", "MongoDB through a saved connection whose connection string names the database; every call returns [result, null].")]
public sealed class MongodbNamespace(ScriptContext ctx)
{
    /// <summary>The service, once the access policy allows it (MCP-origin scripts only when McpAllowMongodb is set).</summary>
    private IMongodbScriptService Service
    {
        // The policy is checked before the service is looked up, so a denied script gets
        // UnauthorizedAccessException even on a host without the service. Both checks run on every
        // call.
        get
        {
            if (!McpScriptAccessPolicy.IsMongodbAllowed(ctx))
                throw new UnauthorizedAccessException("Access denied: MCP-origin scripts cannot use g.mongodb");
            return ctx.Mongodb ?? throw new InvalidOperationException("g.mongodb requires a MongoDB script service.");
        }
    }

    /// <summary>
    /// The saved name is resolved again on every call, after the request has been built.
    /// </summary>
    private string ConnectionString(string connection) => MongodbConnectionResolver.ResolveConnectionString(ctx, connection);

    /// <summary>
    /// The second element is always null, because failures are thrown rather than returned.
    /// </summary>
    private static List<object?> Success(object? result) => [result, null];

    /// <summary>Null counts as missing, as Janet reports a nil document.</summary>
    private static object Required(object? value, int index) => value ?? throw new ArgumentException($"MongoDB argument {index} is required");

    [Description("Finds the documents matching filter, with optional sort, projection, skip and limit; returns [documents, null].")]
    public List<object?> find(string connection, string collection, object? filter = null, object? sort = null, object? projection = null, int? skip = null, int? limit = null)
    {
        var service = Service;
        return Success(service.Find(new MongodbQueryRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(filter, allowEmpty: true),
            SortJson = sort == null ? null : service.SerializeDocument(sort, allowEmpty: true),
            ProjectJson = projection == null ? null : service.SerializeDocument(projection, allowEmpty: true),
            Skip = skip,
            Limit = limit
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Returns [the first document matching filter, or null, null].")]
    public List<object?> findOne(string connection, string collection, object? filter = null, object? projection = null)
    {
        // ThrowWhenNotFound is false, so a miss returns a null result instead of an exception.
        var service = Service;
        return Success(service.FindOne(new MongodbQueryRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(filter, allowEmpty: true),
            ProjectJson = projection == null ? null : service.SerializeDocument(projection, allowEmpty: true),
            ThrowWhenNotFound = false
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Inserts one document; returns [result, null].")]
    public List<object?> insertOne(string connection, string collection, object? document = null)
    {
        var service = Service;
        return Success(service.InsertOne(new MongodbDocumentWriteRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            DocumentJson = service.SerializeDocument(Required(document, 2))
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Inserts an array of documents; returns [result, null].")]
    public List<object?> insertMany(string connection, string collection, object? documents = null)
    {
        var service = Service;
        return Success(service.InsertMany(new MongodbArrayWriteRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            DocumentsJson = service.SerializeDocumentArray(documents ?? throw new ArgumentException("documents is required"))
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Updates the first document matching filter; returns [result, null].")]
    public List<object?> updateOne(string connection, string collection, object? filter = null, object? update = null, bool upsert = false)
    {
        var service = Service;
        return Success(service.UpdateOne(new MongodbUpdateRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(Required(filter, 2), allowEmpty: true),
            UpdateJson = service.SerializeDocument(Required(update, 3)),
            Upsert = upsert
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Updates every document matching filter; an empty filter needs allowUpdateAll. Returns [result, null].")]
    public List<object?> updateMany(string connection, string collection, object? filter = null, object? update = null, bool upsert = false, bool allowUpdateAll = false)
    {
        var service = Service;
        return Success(service.UpdateMany(new MongodbUpdateRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(Required(filter, 2), allowEmpty: true),
            UpdateJson = service.SerializeDocument(Required(update, 3)),
            Upsert = upsert,
            AllowUpdateAll = allowUpdateAll
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Deletes the first document matching filter; returns [result, null].")]
    public List<object?> deleteOne(string connection, string collection, object? filter = null)
    {
        var service = Service;
        return Success(service.DeleteOne(new MongodbDeleteRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(Required(filter, 2), allowEmpty: true)
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Deletes every document matching filter; an empty filter needs allowAll. Returns [result, null].")]
    public List<object?> deleteMany(string connection, string collection, object? filter = null, bool allowAll = false)
    {
        var service = Service;
        return Success(service.DeleteMany(new MongodbDeleteRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(Required(filter, 2), allowEmpty: true),
            AllowAll = allowAll
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Returns [the number of documents matching filter, null].")]
    public List<object?> countDocuments(string connection, string collection, object? filter = null)
    {
        var service = Service;
        return Success(service.CountDocuments(new MongodbCountRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(filter, allowEmpty: true)
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    /// <summary>
    /// The request carries only the name, with HostOrConnectionString left null; the resolved
    /// connection string goes in as the separate second argument.
    /// </summary>
    [Description("Returns [database names, null].")]
    public List<object?> listDatabases(string connection) =>
        Success(Service.ListDatabases(new MongodbConnectionRequest { ConnectionName = connection, HostOrConnectionString = null! },
            ConnectionString(connection), ctx.CancellationToken));

    [Description("Returns [the connection's database's collection names, null].")]
    public List<object?> listCollections(string connection) =>
        Success(Service.ListCollections(new MongodbConnectionRequest { ConnectionName = connection, HostOrConnectionString = null! },
            ConnectionString(connection), ctx.CancellationToken));

    [Description("Runs an aggregation pipeline (an array of stages); returns [documents, null].")]
    public List<object?> aggregate(string connection, string collection, object? pipeline = null)
    {
        var service = Service;
        return Success(service.Aggregate(new MongodbAggregateRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            Pipeline = service.SerializeAggregatePipeline(pipeline)
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Creates an index on keys; options may hold name, unique and expireAfterSeconds. Returns [index name, null].")]
    public List<object?> createIndex(string connection, string collection, object? keys = null, Dictionary<string, object?>? options = null)
    {
        var service = Service;
        return Success(service.CreateIndex(new MongodbCreateIndexRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            KeysJson = service.SerializeDocument(Required(keys, 2)),
            IndexName = options?.GetValueOrDefault("name") as string,
            Unique = options?.GetValueOrDefault("unique") is true,
            ExpireAfterSeconds = options?.GetValueOrDefault("expireAfterSeconds") is double seconds ? (int)seconds : null
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Drops the collection and all its documents; runs only with allowDrop. Returns [dropped, null].")]
    public List<object?> dropCollection(string connection, string collection, bool allowDrop = false) =>
        Success(Service.DropCollection(new MongodbDropCollectionRequest { ConnectionName = connection, CollectionName = collection, AllowDrop = allowDrop },
            ConnectionString(connection), ctx.CancellationToken));

    [Description("Replaces the first document matching filter; returns [result, null].")]
    public List<object?> replaceOne(string connection, string collection, object? filter = null, object? replacement = null, bool upsert = false)
    {
        var service = Service;
        return Success(service.ReplaceOne(new MongodbReplaceRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            FilterJson = service.SerializeDocument(Required(filter, 2), allowEmpty: true),
            ReplacementJson = service.SerializeDocument(Required(replacement, 3)),
            Upsert = upsert
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Returns [the distinct values of field among documents matching filter, null].")]
    public List<object?> distinct(string connection, string collection, string field, object? filter = null)
    {
        var service = Service;
        return Success(service.Distinct(new MongodbDistinctRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            Field = field,
            FilterJson = service.SerializeDocument(filter, allowEmpty: true)
        }, ConnectionString(connection), ctx.CancellationToken));
    }

    [Description("Runs an array of write requests in one bulk write; returns [result, null].")]
    public List<object?> bulkWrite(string connection, string collection, object? requests = null)
    {
        var service = Service;
        return Success(service.BulkWrite(new MongodbBulkWriteRequest
        {
            ConnectionName = connection,
            CollectionName = collection,
            RequestsJson = service.SerializeBulkWriteRequests(requests ?? throw new ArgumentException("requests is required"))
        }, ConnectionString(connection), ctx.CancellationToken));
    }
}
