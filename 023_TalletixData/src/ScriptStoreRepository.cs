/*
 * Stores JSON documents for scripts in one LiteDB collection named "documents", keyed by an id
 * built from collection name and key, so several logical collections share it. Writes parse the
 * JSON into BSON and search text before taking a per-instance lock, and keep the first CreatedAt
 * across upserts. Reads select by collection through LiteDB, then sort, filter and page in memory.
 * Query runs caller-built filters through MatchesQuery, which walks dotted field paths with
 * TryGetPath and compares values with BsonEquals and TypeMatches. Dispose closes the database,
 * including one passed to the internal constructor.
 */
using System.Text.Json;
using LiteDB;

namespace Talletix.Data;

/// <summary>
/// Provides an in-process document store backed by LiteDB so QA scripts can persist
/// JSON documents, query them, and perform upserts without external dependencies.
/// </summary>
public class ScriptStoreRepository : IScriptStoreRepository, IDisposable
{
    private readonly LiteDatabase _db;
    private readonly ILiteCollection<StoreDocument> _docs;
    private bool _disposed;
    /// <summary>
    /// Serializes Upsert and UpsertMany on this instance, so reading the existing CreatedAt and
    /// writing the new document are not interleaved with another write through the same lock.
    /// </summary>
    private readonly object _writeLock = new();

    public ScriptStoreRepository(string dbPath)
    {
        _db = new LiteDatabase(dbPath);
        _docs = _db.GetCollection<StoreDocument>("documents");
        // These indexes are non-unique; the primary key is the composite Id, so GetByKey and
        // Delete look up by id directly.
        _docs.EnsureIndex(x => x.Collection, false);
        _docs.EnsureIndex(x => x.Key, false);
        _docs.EnsureIndex(x => x.UpdatedAt, false);
    }

    /// <summary>
    /// Constructor for controlled cross-repository sharing.
    /// </summary>
    internal ScriptStoreRepository(LiteDatabase db)
    {
        // Uses the given database without opening a file, and sets up the same collection and
        // indexes as the public constructor.
        _db = db;
        _docs = _db.GetCollection<StoreDocument>("documents");
        _docs.EnsureIndex(x => x.Collection, false);
        _docs.EnsureIndex(x => x.Key, false);
        _docs.EnsureIndex(x => x.UpdatedAt, false);
    }

    public void Upsert(string collection, string key, string jsonData)
    {
        // Example: collection "orders" and key "42" give id "orders:42", the same id that GetByKey
        // and Delete rebuild.
        var id = $"{collection}:{key}";
        var now = DateTime.UtcNow;
        // Parsing happens before the lock, so invalid JSON throws before anything is read or
        // written.
        var bson = StoreDocumentData.ParseObjectRoot(jsonData);
        var searchText = StoreDocumentData.ExtractSearchText(bson);
        lock (_writeLock)
        {
            // The existing document is read only to carry its CreatedAt forward; a first write
            // gets now for both timestamps.
            var existing = _docs.FindById(id);
            _docs.Upsert(new StoreDocument
            {
                Id = id,
                Collection = collection,
                Key = key,
                BsonData = bson,
                SearchText = searchText,
                CreatedAt = existing?.CreatedAt ?? now,
                UpdatedAt = now
            });
        }
    }

    public int UpsertMany(string collection, IReadOnlyList<StoreDocumentUpsert> documents)
    {
        if (documents.Count == 0)
        {
            return 0;
        }

        // Keys are compared ordinally, so "a" and "A" are distinct, while two "a" entries make the
        // whole batch fail before any write.
        var duplicate = documents
            .GroupBy(d => d.Key, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1)?.Key;

        if (duplicate != null)
        {
            throw new ArgumentException($"Duplicate document key '{duplicate}'.", nameof(documents));
        }

        // One timestamp is shared by every document in the batch.
        var now = DateTime.UtcNow;
        lock (_writeLock)
        {
            // All documents go in one transaction: if the third of five has invalid JSON, the
            // rollback undoes the first two as well and the exception is rethrown.
            _db.BeginTrans();
            try
            {
                foreach (var document in documents)
                {
                    var id = $"{collection}:{document.Key}";
                    var existing = _docs.FindById(id);
                    var bson = StoreDocumentData.ParseObjectRoot(document.DataJson);
                    var searchText = StoreDocumentData.ExtractSearchText(bson);
                    _docs.Upsert(new StoreDocument
                    {
                        Id = id,
                        Collection = collection,
                        Key = document.Key,
                        BsonData = bson,
                        SearchText = searchText,
                        CreatedAt = existing?.CreatedAt ?? now,
                        UpdatedAt = now
                    });
                }

                _db.Commit();
                // Returns the number of inputs, counting inserts and updates alike.
                return documents.Count;
            }
            catch
            {
                _db.Rollback();
                throw;
            }
        }
    }

    public StoreDocument? GetByKey(string collection, string key)
    {
        return _docs.FindById($"{collection}:{key}");
    }

    public IEnumerable<StoreDocument> List(string collection, int skip, int take, string? sortBy, bool ascending)
    {
        // Loads every document of the collection before sorting and paging in memory.
        var items = _docs.Find(d => d.Collection == collection).ToList();

        // sortBy is matched case-insensitively: "Key" or "createdAt" pick those fields, and null
        // or any other value falls back to UpdatedAt.
        var ordered = sortBy?.ToLowerInvariant() switch
        {
            "key" => ascending ? items.OrderBy(d => d.Key) : items.OrderByDescending(d => d.Key),
            "createdat" => ascending ? items.OrderBy(d => d.CreatedAt) : items.OrderByDescending(d => d.CreatedAt),
            _ => ascending ? items.OrderBy(d => d.UpdatedAt) : items.OrderByDescending(d => d.UpdatedAt)
        };

        // skip and take are not clamped here; skip 20 with take 10 returns items 21 to 30, and a
        // take of zero or less returns nothing.
        return ordered.Skip(skip).Take(take);
    }

    public IEnumerable<StoreDocument> Search(string collection, string query, int skip, int take)
    {
        var lowerQuery = query.ToLowerInvariant();
        // Case-insensitive substring match against each document's SearchText, newest UpdatedAt
        // first, then paged.
        return _docs.Find(d => d.Collection == collection)
            .Where(d => d.SearchText.Contains(lowerQuery, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.UpdatedAt)
            .Skip(skip)
            .Take(take);
    }

    /// <summary>
    /// Executes a structured query with field filters combined using AND semantics.
    /// Field paths use dot notation (e.g. "data.orderId").
    /// </summary>
    public IEnumerable<StoreDocument> Query(string collection, StoreDocumentQuery query)
    {
        // Take is held to 0..1000 and Skip to at least 0, so Take 5000 becomes 1000 and Skip -3
        // becomes 0.
        var take = Math.Clamp(query.Take, 0, 1000);
        var skip = Math.Max(0, query.Skip);

        // Field filters run in memory on each document of the collection through MatchesQuery;
        // sorting then follows the same rules as List.
        IEnumerable<StoreDocument> matched = _docs.Find(d => d.Collection == collection)
            .Where(d => MatchesQuery(d.BsonData, query));

        var ordered = query.SortBy?.ToLowerInvariant() switch
        {
            "key" => query.Ascending ? matched.OrderBy(d => d.Key) : matched.OrderByDescending(d => d.Key),
            "createdat" => query.Ascending ? matched.OrderBy(d => d.CreatedAt) : matched.OrderByDescending(d => d.CreatedAt),
            _ => query.Ascending ? matched.OrderBy(d => d.UpdatedAt) : matched.OrderByDescending(d => d.UpdatedAt)
        };

        return ordered.Skip(skip).Take(take);
    }

    public bool Delete(string collection, string key)
    {
        // Returns false when no document has that composite id.
        return _docs.Delete($"{collection}:{key}");
    }

    public int Count(string collection)
    {
        return _docs.Count(d => d.Collection == collection);
    }

    public int Clear(string collection)
    {
        // Returns the number of documents removed from that collection only.
        return _docs.DeleteMany(d => d.Collection == collection);
    }

    public IEnumerable<string> GetCollections()
    {
        // Reads every document to collect the distinct collection names, sorted with the default
        // string comparer.
        return _docs.FindAll()
            .Select(d => d.Collection)
            .Distinct()
            .OrderBy(c => c);
    }

    /// <summary>
    /// Every condition group must pass: a document fails on the first EqualsTo path that is absent
    /// or unequal, NotEqualsTo path that is present and equal, Exists path that is absent, Missing
    /// path that is present, or Types path that is absent or of another type. A query with all
    /// groups empty matches every document.
    /// </summary>
    private static bool MatchesQuery(BsonDocument? data, StoreDocumentQuery query)
    {
        foreach (var (path, expected) in query.EqualsTo)
        {
            if (!TryGetPath(data, path, out var actual) || !BsonEquals(actual, expected))
            {
                return false;
            }
        }

        // A missing path satisfies NotEqualsTo, unlike EqualsTo where it fails.
        foreach (var (path, expected) in query.NotEqualsTo)
        {
            if (TryGetPath(data, path, out var actual) && BsonEquals(actual, expected))
            {
                return false;
            }
        }

        foreach (var path in query.Exists)
        {
            if (!TryGetPath(data, path, out _))
            {
                return false;
            }
        }

        foreach (var path in query.Missing)
        {
            if (TryGetPath(data, path, out _))
            {
                return false;
            }
        }

        foreach (var (path, expectedType) in query.Types)
        {
            if (!TryGetPath(data, path, out var actual) || !TypeMatches(actual, expectedType))
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryGetPath(BsonDocument? data, string path, out BsonValue value)
    {
        value = BsonValue.Null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        BsonValue current = data!;
        // Segments are trimmed and empty ones dropped, so " data..orderId " walks data then
        // orderId; a path of only dots yields no segments and resolves to the root document.
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            // Only documents are descended into, so a path such as "items.0" fails when items is
            // an array.
            if (!current.IsDocument)
            {
                return false;
            }

            if (!current.AsDocument.TryGetValue(part, out current!))
            {
                return false;
            }
        }

        value = current;
        return true;
    }

    private static bool BsonEquals(BsonValue actual, BsonValue expected)
    {
        // Two nulls count as equal before CompareTo decides every other case.
        if (actual.IsNull && expected.IsNull)
        {
            return true;
        }

        return actual.CompareTo(expected) == 0;
    }

    private static bool TypeMatches(BsonValue value, string expectedType)
    {
        // Type names are trimmed and lowercased, so " Number " matches; an unknown name never
        // matches, so that filter rejects every document.
        return expectedType.Trim().ToLowerInvariant() switch
        {
            "object" => value.IsDocument,
            "array" => value.IsArray,
            "string" => value.IsString,
            "number" => value.IsNumber,
            "boolean" => value.IsBoolean,
            "null" => value.IsNull,
            _ => false
        };
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless.
        if (!_disposed)
        {
            _db?.Dispose();
            _disposed = true;
        }
    }
}
