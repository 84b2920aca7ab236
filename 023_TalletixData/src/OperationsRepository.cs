/*
 * Keeps operation documents as JSON rows in a SQLite table keyed by collection and key. It
 * supports single and batched upserts, insert-only creation, single-row lookup, paged listing,
 * counting and retention pins. Each public data method is marked Synchronized, so calls on one
 * instance run one at a time, and the alias methods pass through that same lock. Every write
 * checks the collection with RequireSupportedCollection and checks the key and payload with
 * Require before it runs a parameterized command. A separate anomaly cache keeps its own lock and
 * is emptied as a whole.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public sealed partial class OperationsRepository : IOperationsRepository, IDisposable
{
    /// <summary>
    /// Upper bound for one ListDocuments page; any larger take is clamped down to it.
    /// </summary>
    private const int MaxTake = 1000;
    private const int MaxStatLookupIds = 5000;
    private const int StatLookupChunkSize = 400;
    private const int MaxAnomalyTake = 10000;
    private const int MaxAnomalyCacheEntries = 32;
    private const int MaxAnomalyHistory = 100;
    private const int MaxObservationJsonBytes = 32 * 1024;
    private const int MaxChangedSignalsJsonBytes = 16 * 1024;
    private const int MaxPolicyJsonBytes = 16 * 1024;
    private const int MaxCampaignPlanJsonBytes = 512 * 1024;
    private const int MaxWorkItemJsonBytes = 32 * 1024;

    private readonly SqliteDatabase _db;
    private readonly object _anomalyCacheSync = new();
    /// <summary>
    /// Guarded by _anomalyCacheSync rather than by the instance lock that Synchronized methods
    /// take, so clearing it never waits on database calls.
    /// </summary>
    private readonly Dictionary<AnomalyCacheKey, AnomalyCacheEntry> _anomalyCache = new();

    public OperationsRepository(string dbPath) : this(new SqliteDatabase(dbPath))
    {
    }

    public OperationsRepository(SqliteDatabase db)
    {
        _db = db;
        // Tables are created during construction, so every later method can assume the schema
        // exists.
        CreateTables();
    }

    /// <summary>
    /// Synchronized locks on this instance for the whole call, so it is serialized with every other
    /// synchronized method here.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertDocument(string collection, string key, string dataJson)
    {
        UpsertDocumentCore(collection, key, dataJson, transaction: null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool TryCreateDocument(string collection, string key, string dataJson)
    {
        collection = RequireSupportedCollection(collection);
        key = Require(key, nameof(key));
        dataJson = Require(dataJson, nameof(dataJson));
        // Round-trip "o" format in UTC, used for both timestamps of the new row.
        var now = DateTimeOffset.UtcNow.ToString("o");

        using var command = _db.CreateCommand(@"INSERT INTO operation_documents (collection, key, data_json, created_at, updated_at)
VALUES (@collection, @key, @dataJson, @now, @now)
ON CONFLICT(collection, key) DO NOTHING");
        command.Parameters.AddWithValue("@collection", collection);
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@dataJson", dataJson);
        command.Parameters.AddWithValue("@now", now);

        // On a key clash DO NOTHING changes zero rows, so the method returns false and leaves the
        // existing document untouched; it returns true only when a new row was written.
        return command.ExecuteNonQuery() == 1;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void UpsertDocuments(IReadOnlyList<OperationDocumentUpsert> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // An empty batch returns before a transaction is opened.
        if (inputs.Count == 0) return;

        // The whole batch shares one transaction. If any item is null or fails validation, the
        // throw skips Commit, and disposing the transaction rolls back the rows already written in
        // this batch.
        using var tx = _db.Connection.BeginTransaction();
        foreach (var input in inputs)
        {
            ArgumentNullException.ThrowIfNull(input);
            UpsertDocumentCore(input.Collection, input.Key, input.DataJson, tx);
        }
        tx.Commit();
    }

    private static AnomalyCacheKey CreateAnomalyCacheKey(
        ExtractorRunAnomalyQuery query,
        ExtractorHistoryPolicy policy)
    {
        // Ids are validated, deduplicated and sorted case-insensitively, so lists with the same
        // ids in any order or casing give one key. For example, ["B","a","A"] keeps "B" and "a"
        // and joins them as "a\0B". A null or empty list gives null.
        var extractorIds = query.ExtractorIds is { Count: > 0 }
            ? string.Join('\0', query.ExtractorIds
                .Select(RequireExtractorId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase))
            : null;

        // The policy is part of the key as its JSON text, so the same filters under different
        // history policies do not share an entry.
        return new AnomalyCacheKey(
            TrimToNull(query.ExtractorId),
            extractorIds,
            TrimToNull(GetEffectiveAnomalySourceKind(query)),
            TrimToNull(query.PipelineId),
            NormalizeOrNull(query.Mode),
            TrimToNull(query.InputSignature),
            NormalizeOrNull(query.Severity),
            JsonSerializer.Serialize(policy));
    }

    private static string RequireExtractorId(string value)
        => Require(value, "extractorIds");

    private void InvalidateAnomalyCache()
    {
        lock (_anomalyCacheSync)
        {
            // Drops every entry at once; there is no per-query removal.
            _anomalyCache.Clear();
        }
    }

    private void UpsertDocumentCore(
        string collection,
        string key,
        string dataJson,
        SqliteTransaction? transaction)
    {
        collection = RequireSupportedCollection(collection);
        key = Require(key, nameof(key));
        dataJson = Require(dataJson, nameof(dataJson));
        var now = DateTimeOffset.UtcNow.ToString("o");

        // On conflict only data_json and updated_at change, so created_at keeps the time of the
        // first insert.
        using var command = _db.CreateCommand(@"INSERT INTO operation_documents (collection, key, data_json, created_at, updated_at)
VALUES (@collection, @key, @dataJson, @now, @now)
ON CONFLICT(collection, key) DO UPDATE SET
    data_json = excluded.data_json,
    updated_at = excluded.updated_at");
        // A null transaction lets the command run in autocommit, as UpsertDocument does. The batch
        // path passes its open transaction here.
        command.Transaction = transaction;
        command.Parameters.AddWithValue("@collection", collection);
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@dataJson", dataJson);
        command.Parameters.AddWithValue("@now", now);
        command.ExecuteNonQuery();
    }

    /// <summary>Alias of <see cref="UpsertDocument"/>.</summary>
    public void Upsert(string collection, string key, string dataJson)
    {
        UpsertDocument(collection, key, dataJson);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public OperationDocument? GetDocument(string collection, string key)
    {
        collection = RequireSupportedCollection(collection);

        using var command = _db.CreateCommand(@"SELECT collection, key, data_json, created_at, updated_at
FROM operation_documents
WHERE collection = @collection AND key = @key");
        command.Parameters.AddWithValue("@collection", collection);
        command.Parameters.AddWithValue("@key", Require(key, nameof(key)));

        using var reader = command.ExecuteReader();
        // The unique (collection, key) pair means at most one row, so only the first read is used.
        return reader.Read() ? ReadDocument(reader) : null;
    }

    /// <summary>Returns one document by collection and stable key, or null when absent.</summary>
    public OperationDocument? GetByKey(string collection, string key)
    {
        return GetDocument(collection, key);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public IReadOnlyList<OperationDocument> ListDocuments(
        string collection,
        int skip,
        int take,
        string sortBy = "updatedAt",
        bool ascending = false)
    {
        collection = RequireSupportedCollection(collection);
        // A column name cannot be bound as a parameter, so the sort column comes from
        // NormalizeDocumentSort and not from sortBy itself.
        var sortColumn = NormalizeDocumentSort(sortBy);
        var direction = ascending ? "ASC" : "DESC";
        skip = Math.Max(0, skip);
        // Out-of-range paging is corrected rather than rejected: skip -3 becomes 0, take 0 becomes
        // 1 and take 5000 becomes 1000.
        take = Math.Clamp(take, 1, MaxTake);

        // Key is the tiebreaker in the same direction, so rows with equal sort values keep a fixed
        // order across pages.
        using var command = _db.CreateCommand($@"SELECT collection, key, data_json, created_at, updated_at
FROM operation_documents
WHERE collection = @collection
ORDER BY {sortColumn} {direction}, key {direction}
LIMIT @take OFFSET @skip");
        command.Parameters.AddWithValue("@collection", collection);
        command.Parameters.AddWithValue("@take", take);
        command.Parameters.AddWithValue("@skip", skip);

        var results = new List<OperationDocument>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadDocument(reader));
        }
        return results;
    }

    /// <summary>Returns one collection page with optional newest/oldest ordering.</summary>
    public IReadOnlyList<OperationDocument> List(
        string collection,
        int skip,
        int take,
        string sortBy = "updatedAt",
        bool ascending = false)
    {
        return ListDocuments(collection, skip, take, sortBy, ascending);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public int CountDocuments(string collection)
    {
        collection = RequireSupportedCollection(collection);

        using var command = _db.CreateCommand(@"SELECT COUNT(*)
FROM operation_documents
WHERE collection = @collection");
        command.Parameters.AddWithValue("@collection", collection);
        // SQLite returns COUNT(*) as a 64-bit value, which is converted to int here.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Returns total document count for one collection.</summary>
    public int Count(string collection)
    {
        return CountDocuments(collection);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void PinOperationDocument(string collection, string key, string reason)
    {
        collection = RequireSupportedCollection(collection);
        key = Require(key, nameof(key));
        reason = Require(reason, nameof(reason));

        // There is one pin per collection and key. Pinning again replaces the reason and time, and
        // the document itself is not checked for existence.
        using var command = _db.CreateCommand(@"INSERT INTO operation_retention_pins (collection, key, reason, pinned_at)
VALUES (@collection, @key, @reason, @pinnedAt)
ON CONFLICT(collection, key) DO UPDATE SET
    reason = excluded.reason,
    pinned_at = excluded.pinned_at");
        command.Parameters.AddWithValue("@collection", collection);
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@reason", reason);
        command.Parameters.AddWithValue("@pinnedAt", DateTimeOffset.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }
}
