/*
 * Exposes MongoDB operations to callers that pass loosely typed arguments, such as filters,
 * documents and option bags given as plain objects, and returns results as dictionaries, lists,
 * strings and doubles. Every operation gets its collection or database through a MongoClient
 * cached per connection string. It converts inputs with MongodbScriptValueConverter, calls the
 * driver, and converts driver results back through the same converter. Clients are created lazily
 * on first use and stay in the cache until ClearCache removes them. Numeric counts in results are
 * cast to double.
 */
using System.Collections.Concurrent;
using MongoDB.Bson;
using MongoDB.Driver;
using Talletix.Scripting.Contracts;

namespace Talletix.Scripting.MongoDb;

/// <summary>
/// Holds no state apart from the client cache, so one instance can serve concurrent calls for many
/// connection strings.
/// </summary>
public sealed class MongodbScriptService : IMongodbScriptService
{
    /// <summary>
    /// Keyed by the exact connection string text, so two strings that differ only in spelling or
    /// option order get separate clients.
    /// </summary>
    private readonly ConcurrentDictionary<string, IMongoClient> _clientCache = new();

    /// <summary>
    /// Builds a find cursor from the filter, then applies whichever of skip, limit, sort and
    /// projection the options supply; absent, null or Undefined options leave the query unchanged.
    /// For options {skip: 20, limit: 10}, matches 21 to 30 are returned. Each result document is
    /// turned into a dictionary with BSON types mapped to plain values.
    /// </summary>
    public async Task<List<object>> FindAsync(string connectionString, string database, string collection, object filter, object options = null!, CancellationToken cancellationToken = default)
    {
        IFindFluent<BsonDocument, BsonDocument> find = GetCollection(connectionString, database, collection).Find(MongodbScriptValueConverter.ParseFilter(filter));
        if (MongodbScriptValueConverter.TryReadIntOption(options, "skip", out var skip))
        {
            find = find.Skip(skip);
        }
        if (MongodbScriptValueConverter.TryReadIntOption(options, "limit", out var limit))
        {
            find = find.Limit(limit);
        }
        if (MongodbScriptValueConverter.TryReadDocumentOption(options, "sort", out var sort))
        {
            find = find.Sort(sort);
        }
        if (MongodbScriptValueConverter.TryReadDocumentOption(options, "projection", out var projection))
        {
            find = find.Project(projection);
        }
        // The whole result set is buffered in memory before conversion, so a query without a limit
        // loads every matching document.
        List<BsonDocument> documents = await find.ToListAsync(cancellationToken);
        return documents.Select(document => (object)MongodbScriptValueConverter.BsonDocToDict(document)).ToList();
    }

    public async Task<Dictionary<string, object>> FindOneAsync(string connectionString, string database, string collection, object filter, CancellationToken cancellationToken = default)
    {
        var document = await GetCollection(connectionString, database, collection).Find(MongodbScriptValueConverter.ParseFilter(filter)).FirstOrDefaultAsync(cancellationToken);
        // A query with no match yields null rather than an empty dictionary.
        return document == null ? null! : MongodbScriptValueConverter.BsonDocToDict(document)!;
    }

    public async Task<Dictionary<string, object>> InsertOneAsync(string connectionString, string database, string collection, object document, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        var doc = MongodbScriptValueConverter.ParseDocument(document);
        // During the insert the driver assigns an ObjectId _id to a BsonDocument that lacks one,
        // so the read below finds the stored id whether or not the caller supplied it.
        await col.InsertOneAsync(doc, cancellationToken: cancellationToken);
        // The id is returned as text, so an ObjectId becomes its 24-character hex string.
        return new Dictionary<string, object> { ["insertedId"] = doc["_id"].ToString() };
    }

    public async Task<Dictionary<string, object>> InsertManyAsync(string connectionString, string database, string collection, object documents, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        var docs = MongodbScriptValueConverter.ParseDocumentArray(documents);
        await col.InsertManyAsync(docs, cancellationToken: cancellationToken);
        // insertedIds follows the order of the input array, and each id is read after the driver
        // has filled in any missing _id.
        return new Dictionary<string, object>
        {
            ["insertedCount"] = (double)docs.Count,
            ["insertedIds"] = docs.Select(d => (object)d["_id"].ToString()).ToList()
        };
    }

    public async Task<Dictionary<string, object>> UpdateOneAsync(string connectionString, string database, string collection, object filter, object update, bool upsert = false, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        // With upsert true and no match, the server inserts a new document while matchedCount
        // stays 0.
        var result = await col.UpdateOneAsync(MongodbScriptValueConverter.ParseFilter(filter), MongodbScriptValueConverter.ParseDocument(update), new UpdateOptions { IsUpsert = upsert }, cancellationToken);
        return WriteCounts(result.MatchedCount, result.ModifiedCount, null);
    }

    public async Task<Dictionary<string, object>> UpdateManyAsync(string connectionString, string database, string collection, object filter, object update, bool upsert = false, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        // Applies the update to every matching document, not just the first.
        var result = await col.UpdateManyAsync(MongodbScriptValueConverter.ParseFilter(filter), MongodbScriptValueConverter.ParseDocument(update), new UpdateOptions { IsUpsert = upsert }, cancellationToken);
        return WriteCounts(result.MatchedCount, result.ModifiedCount, null);
    }

    public async Task<Dictionary<string, object>> DeleteOneAsync(string connectionString, string database, string collection, object filter, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        var result = await col.DeleteOneAsync(MongodbScriptValueConverter.ParseFilter(filter), cancellationToken);
        return new Dictionary<string, object> { ["deletedCount"] = (double)result.DeletedCount };
    }

    public async Task<Dictionary<string, object>> DeleteManyAsync(string connectionString, string database, string collection, object filter, CancellationToken cancellationToken = default)
    {
        var col = GetCollection(connectionString, database, collection);
        var result = await col.DeleteManyAsync(MongodbScriptValueConverter.ParseFilter(filter), cancellationToken);
        return new Dictionary<string, object> { ["deletedCount"] = (double)result.DeletedCount };
    }

    /// <summary>
    /// A null filter becomes an empty document, so the count covers the whole collection; the
    /// driver's long result widens implicitly to double.
    /// </summary>
    public async Task<double> CountDocumentsAsync(string connectionString, string database, string collection, object filter = null!, CancellationToken cancellationToken = default)
        => await GetCollection(connectionString, database, collection).CountDocumentsAsync(MongodbScriptValueConverter.ParseFilter(filter), cancellationToken: cancellationToken);

    public async Task<string[]> ListDatabasesAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        // The cursor is disposed once its names are buffered into the array.
        using var cursor = await GetClient(connectionString).ListDatabaseNamesAsync(cancellationToken);
        return (await cursor.ToListAsync(cancellationToken)).ToArray();
    }

    public async Task<string[]> ListCollectionsAsync(string connectionString, string database, CancellationToken cancellationToken = default)
    {
        using var cursor = await GetClient(connectionString).GetDatabase(database).ListCollectionNamesAsync(cancellationToken: cancellationToken);
        return (await cursor.ToListAsync(cancellationToken)).ToArray();
    }

    public async Task<List<object>> AggregateAsync(string connectionString, string database, string collection, object pipeline, CancellationToken cancellationToken = default)
    {
        // Stages are parsed one by one, and a $group without _id gets _id null before the pipeline
        // reaches the server.
        var pipelineDefinition = PipelineDefinition<BsonDocument, BsonDocument>.Create(MongodbScriptValueConverter.ParsePipeline(pipeline));
        using var cursor = await GetCollection(connectionString, database, collection).AggregateAsync(pipelineDefinition, cancellationToken: cancellationToken);
        return (await cursor.ToListAsync(cancellationToken)).Select(document => (object)MongodbScriptValueConverter.BsonDocToDict(document)).ToList();
    }

    /// <summary>
    /// Only options present with the right type change the index: unique must be a bool, name a
    /// string, and expireAfterSeconds a value convertible to int, so {expireAfterSeconds: 3600}
    /// gives a one-hour TTL. The returned string is the index name, either the one supplied or one
    /// the driver builds from the keys.
    /// </summary>
    public async Task<string> CreateIndexAsync(string connectionString, string database, string collection, object keys, object options = null!, CancellationToken cancellationToken = default)
    {
        var keysDocument = MongodbScriptValueConverter.ParseDocument(keys);
        var createIndexOptions = new CreateIndexOptions();

        if (MongodbScriptValueConverter.TryReadBoolOption(options, "unique", out var unique))
        {
            createIndexOptions.Unique = unique;
        }

        if (MongodbScriptValueConverter.TryReadStringOption(options, "name", out var name))
        {
            createIndexOptions.Name = name;
        }

        if (MongodbScriptValueConverter.TryReadIntOption(options, "expireAfterSeconds", out var expireAfterSeconds))
        {
            createIndexOptions.ExpireAfter = TimeSpan.FromSeconds(expireAfterSeconds);
        }

        return await GetCollection(connectionString, database, collection).Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(keysDocument, createIndexOptions), cancellationToken: cancellationToken);
    }

    public async Task<bool> DropCollectionAsync(string connectionString, string database, string collection, CancellationToken cancellationToken = default)
    {
        // Driver errors propagate as exceptions, so a call that completes always returns true.
        await GetClient(connectionString).GetDatabase(database).DropCollectionAsync(collection, cancellationToken);
        return true;
    }

    public async Task<Dictionary<string, object>> ReplaceOneAsync(string connectionString, string database, string collection, object filter, object replacement, bool upsert = false, CancellationToken cancellationToken = default)
    {
        var result = await GetCollection(connectionString, database, collection).ReplaceOneAsync(MongodbScriptValueConverter.ParseFilter(filter), MongodbScriptValueConverter.ParseDocument(replacement), new ReplaceOptions { IsUpsert = upsert }, cancellationToken);
        return WriteCounts(result.MatchedCount, result.ModifiedCount, null);
    }

    public async Task<List<object>> DistinctAsync(string connectionString, string database, string collection, string fieldName, object filter = null!, CancellationToken cancellationToken = default)
    {
        // Values are read as BsonValue so mixed types survive, then each goes through BsonToClr,
        // turning ObjectIds into strings and Int64 values into doubles.
        using var cursor = await GetCollection(connectionString, database, collection).DistinctAsync<BsonValue>(fieldName, MongodbScriptValueConverter.ParseFilter(filter), cancellationToken: cancellationToken);
        return (await cursor.ToListAsync(cancellationToken)).Select(MongodbScriptValueConverter.BsonToClr).ToList()!;
    }

    /// <summary>
    /// Every entry is turned into a write model before anything is sent, so an unknown type or
    /// malformed entry throws without writing any of the batch. Each entry is a document with a
    /// type field plus the fields that type needs, e.g. {type: "updateOne", filter: {...}, update:
    /// {...}}.
    /// </summary>
    public async Task<Dictionary<string, object>> BulkWriteAsync(string connectionString, string database, string collection, object operations, CancellationToken cancellationToken = default)
    {
        var operationArray = MongodbScriptValueConverter.ParseDocumentArray(operations);
        var writeModels = new List<WriteModel<BsonDocument>>();
        foreach (var operationDocument in operationArray)
        {
            // A missing type reads as an empty string and falls to the default case; a type that
            // is not a string throws from AsString.
            var type = operationDocument.GetValue("type", "").AsString;
            switch (type)
            {
                case "insertOne":
                    // The indexer throws when a required field is absent, and AsBsonDocument
                    // throws when the field is not a nested document.
                    writeModels.Add(new InsertOneModel<BsonDocument>(operationDocument["document"].AsBsonDocument));
                    break;
                case "updateOne":
                    writeModels.Add(new UpdateOneModel<BsonDocument>(operationDocument["filter"].AsBsonDocument, operationDocument["update"].AsBsonDocument));
                    break;
                case "updateMany":
                    writeModels.Add(new UpdateManyModel<BsonDocument>(operationDocument["filter"].AsBsonDocument, operationDocument["update"].AsBsonDocument));
                    break;
                case "deleteOne":
                    writeModels.Add(new DeleteOneModel<BsonDocument>(operationDocument["filter"].AsBsonDocument));
                    break;
                case "deleteMany":
                    writeModels.Add(new DeleteManyModel<BsonDocument>(operationDocument["filter"].AsBsonDocument));
                    break;
                case "replaceOne":
                    writeModels.Add(new ReplaceOneModel<BsonDocument>(operationDocument["filter"].AsBsonDocument, operationDocument["replacement"].AsBsonDocument));
                    break;
                default:
                    throw new ArgumentException($"Unknown bulk operation type: '{type}'");
            }
        }

        // Uses the driver's default ordered bulk write, so execution stops at the first failing
        // operation.
        var result = await GetCollection(connectionString, database, collection).BulkWriteAsync(writeModels, cancellationToken: cancellationToken);
        return new Dictionary<string, object>
        {
            ["insertedCount"] = (double)result.InsertedCount,
            ["matchedCount"] = (double)result.MatchedCount,
            ["modifiedCount"] = (double)result.ModifiedCount,
            ["deletedCount"] = (double)result.DeletedCount
        };
    }

    /// <summary>
    /// With a connection string, only that client is dropped; with null, all are dropped. The next
    /// call for a dropped string constructs a new MongoClient.
    /// </summary>
    public void ClearCache(string? connectionString = null)
    {
        if (connectionString != null)
        {
            _clientCache.TryRemove(connectionString, out _);
            return;
        }

        _clientCache.Clear();
    }

    private IMongoCollection<BsonDocument> GetCollection(string connectionString, string database, string collection)
        => GetClient(connectionString).GetDatabase(database).GetCollection<BsonDocument>(collection);

    /// <summary>
    /// GetOrAdd creates the client on the first request for a connection string and returns the
    /// cached one afterwards.
    /// </summary>
    private IMongoClient GetClient(string connectionString)
        => _clientCache.GetOrAdd(connectionString, value => new MongoClient(value));

    /// <summary>
    /// Builds update and replace results with matched and modified counts as doubles; deletedCount
    /// is added only when a value is passed.
    /// </summary>
    private static Dictionary<string, object> WriteCounts(long matchedCount, long modifiedCount, long? deletedCount)
    {
        var result = new Dictionary<string, object>
        {
            ["matchedCount"] = (double)matchedCount,
            ["modifiedCount"] = (double)modifiedCount
        };
        if (deletedCount != null)
        {
            result["deletedCount"] = (double)deletedCount.Value;
        }

        return result;
    }
}
