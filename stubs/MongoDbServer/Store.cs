/*
 * Answers MongoDB commands from in-memory lists: Execute picks a handler by the name of the
 * command's first element and by its $db field, and each handler returns a reply document whose ok
 * field Ok sets to 1.
 */
using MongoDB.Bson;

namespace Talletix.Stubs.MongoDb;

/// <summary>
/// In-memory databases and the commands run on them. One lock guards everything.
/// </summary>
public sealed class Store
{
    private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = new();
    private readonly object _gate = new();

    public BsonDocument Execute(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var db = command.GetValue("$db", "admin").AsString;
        lock (_gate)
        {
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(connectionId),
                "buildInfo" or "buildinfo" => Ok(new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } } }),
                "ping" or "endSessions" or "killCursors" => Ok(new BsonDocument()),
                "find" => Cursor(db, command["find"].AsString, Find(db, command)),
                "aggregate" => Cursor(db, command["aggregate"].AsString, Aggregate(Collection(db, command["aggregate"].AsString), command["pipeline"].AsBsonArray)),
                "insert" => Insert(Collection(db, command["insert"].AsString, create: true), command["documents"].AsBsonArray),
                "update" => Update(Collection(db, command["update"].AsString, create: true), command["updates"].AsBsonArray),
                "delete" => Delete(Collection(db, command["delete"].AsString), command["deletes"].AsBsonArray),
                "distinct" => Ok(new BsonDocument("values", Distinct(db, command))),
                "listDatabases" => Ok(new BsonDocument("databases", new BsonArray(_databases.Keys.Select(n => new BsonDocument { { "name", n }, { "sizeOnDisk", 0 }, { "empty", false } })))),
                "listCollections" => Cursor(db, "$cmd.listCollections", Databases(db).Keys.Select(n => new BsonDocument { { "name", n }, { "type", "collection" }, { "options", new BsonDocument() } })),
                "createIndexes" => CreateIndexes(db, command),
                "drop" => Ok(new BsonDocument { { "nIndexesWas", 1 }, { "ns", $"{db}.{command["drop"].AsString}" }, { "dropped", Databases(db).Remove(command["drop"].AsString) } }),
                _ => new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } }
            };
        }
    }

    private static BsonDocument Ok(BsonDocument response)
    {
        response["ok"] = 1.0;
        return response;
    }

    /// <summary>
    /// A standalone server: no replica set, no sessions, no streaming heartbeats.
    /// </summary>
    private static BsonDocument Hello(int connectionId) => Ok(new BsonDocument
    {
        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "connectionId", connectionId },
    });

    private Dictionary<string, List<BsonDocument>> Databases(string db)
    {
        if (!_databases.TryGetValue(db, out var collections))
            _databases[db] = collections = new();
        return collections;
    }

    private List<BsonDocument> Collection(string db, string name, bool create = false)
    {
        var collections = Databases(db);
        if (!collections.TryGetValue(name, out var docs))
        {
            docs = new List<BsonDocument>();
            if (create)
                collections[name] = docs;
        }
        return docs;
    }

    /// <summary>
    /// Every result goes into firstBatch with cursor id 0, so no getMore ever follows; a real
    /// server sends large results over several batches and keeps the cursor open.
    /// </summary>
    private static BsonDocument Cursor(string db, string collection, IEnumerable<BsonDocument> docs)
        => Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(docs) }, { "id", 0L }, { "ns", $"{db}.{collection}" } }));

    private IEnumerable<BsonDocument> Find(string db, BsonDocument command)
    {
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        IEnumerable<BsonDocument> docs = Collection(db, command["find"].AsString).Where(d => Query.Matches(d, filter));
        if (command.TryGetValue("sort", out var sort))
            docs = Query.Sort(docs, sort.AsBsonDocument);
        if (command.TryGetValue("skip", out var skip))
            docs = docs.Skip(skip.ToInt32());
        if (command.TryGetValue("limit", out var limit) && limit.ToInt32() != 0)
            docs = docs.Take(Math.Abs(limit.ToInt32()));
        if (command.TryGetValue("projection", out var projection))
            docs = docs.Select(d => Query.Project(d, projection.AsBsonDocument));
        return docs.Select(d => d.DeepClone().AsBsonDocument).ToList();
    }

    private static IEnumerable<BsonDocument> Aggregate(IEnumerable<BsonDocument> docs, BsonArray pipeline)
    {
        docs = docs.Select(d => d.DeepClone().AsBsonDocument).ToList();
        foreach (var stage in pipeline.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            docs = stage.Name switch
            {
                "$match" => docs.Where(d => Query.Matches(d, stage.Value.AsBsonDocument)),
                "$sort" => Query.Sort(docs, stage.Value.AsBsonDocument),
                "$skip" => docs.Skip(stage.Value.ToInt32()),
                "$limit" => docs.Take(stage.Value.ToInt32()),
                "$project" => docs.Select(d => Query.Project(d, stage.Value.AsBsonDocument)),
                "$group" => Query.Group(docs, stage.Value.AsBsonDocument),
                "$count" => new[] { new BsonDocument(stage.Value.AsString, docs.Count()) },
                _ => throw new NotSupportedException($"Unsupported pipeline stage {stage.Name}")
            };
        }
        return docs.ToList();
    }

    private static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents)
    {
        foreach (var doc in documents.Select(d => d.AsBsonDocument))
        {
            if (!doc.Contains("_id"))
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // On a duplicate _id this stub stops and replies with n 0 and error index 0, although
            // earlier documents are already added; a real server reports how many it inserted and
            // the index of the failing document, and it goes on past the error when ordered is
            // false.
            if (collection.Any(d => d["_id"].Equals(doc["_id"])))
                return Ok(new BsonDocument { { "n", 0 }, { "writeErrors", new BsonArray { new BsonDocument { { "index", 0 }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error _id: {doc["_id"]}" } } } } });
            collection.Add(doc);
        }
        return Ok(new BsonDocument("n", documents.Count));
    }

    private static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
    {
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        for (var index = 0; index < updates.Count; index++)
        {
            var update = updates[index].AsBsonDocument;
            var filter = update["q"].AsBsonDocument;
            var change = update["u"].AsBsonDocument;
            var targets = collection.Where(d => Query.Matches(d, filter)).ToList();
            if (!update.GetValue("multi", false).ToBoolean())
                targets = targets.Take(1).ToList();
            if (targets.Count == 0 && update.GetValue("upsert", false).ToBoolean())
            {
                var doc = new BsonDocument(filter.Where(e => !e.Name.StartsWith('$') && !(e.Value is BsonDocument v && v.ElementCount > 0 && v.GetElement(0).Name.StartsWith('$'))));
                doc = Query.Apply(doc, change);
                if (!doc.Contains("_id"))
                    doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                collection.Add(doc);
                upserted.Add(new BsonDocument { { "index", index }, { "_id", doc["_id"] } });
                continue;
            }
            foreach (var target in targets)
            {
                matched++;
                var changed = Query.Apply(target, change);
                if (changed.Equals(target))
                    continue;
                collection[collection.IndexOf(target)] = changed;
                modified++;
            }
        }
        var response = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
        if (upserted.Count > 0)
            response["upserted"] = upserted;
        return Ok(response);
    }

    private static BsonDocument Delete(List<BsonDocument> collection, BsonArray deletes)
    {
        var removed = 0;
        foreach (var delete in deletes.Select(d => d.AsBsonDocument))
        {
            var targets = collection.Where(d => Query.Matches(d, delete["q"].AsBsonDocument)).ToList();
            foreach (var target in delete.GetValue("limit", 0).ToInt32() == 1 ? targets.Take(1) : targets)
            {
                collection.Remove(target);
                removed++;
            }
        }
        return Ok(new BsonDocument("n", removed));
    }

    private BsonArray Distinct(string db, BsonDocument command)
    {
        var filter = command.GetValue("query", new BsonDocument()).AsBsonDocument;
        var values = new BsonArray();
        foreach (var doc in Collection(db, command["distinct"].AsString).Where(d => Query.Matches(d, filter)))
        {
            var value = Query.Get(doc, command["key"].AsString);
            foreach (var item in value is BsonArray array ? array : value is null ? Enumerable.Empty<BsonValue>() : new[] { value })
                if (!values.Contains(item))
                    values.Add(item);
        }
        return values;
    }

    private BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        var existed = Databases(db).ContainsKey(command["createIndexes"].AsString);
        Collection(db, command["createIndexes"].AsString, create: true);
        // Indexes are only counted here, not kept, so a unique index is not enforced as it would
        // be on a real server, and numIndexesBefore is always 1.
        return Ok(new BsonDocument { { "createdCollectionAutomatically", !existed }, { "numIndexesBefore", 1 }, { "numIndexesAfter", 1 + command["indexes"].AsBsonArray.Count } });
    }
}
