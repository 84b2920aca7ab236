/*
 * Defines the data shapes for saving documents by key with JSON content and for querying them by
 * field equality, inequality, presence, absence and type, with paging and sorting.
 */
using LiteDB;

namespace Talletix.Data;

public sealed record StoreDocumentUpsert(string Key, string DataJson);

public sealed record StoreDocumentQuery(
    IReadOnlyDictionary<string, BsonValue> EqualsTo,
    IReadOnlyDictionary<string, BsonValue> NotEqualsTo,
    IReadOnlyList<string> Exists,
    IReadOnlyList<string> Missing,
    IReadOnlyDictionary<string, string> Types,
    int Skip,
    int Take,
    string SortBy,
    bool Ascending)
{
    /// <summary>
    /// Default query with no filters that skips nothing, takes 100, and sorts by "updatedAt"
    /// descending because Ascending is false.
    /// </summary>
    public static StoreDocumentQuery Empty { get; } = new(
        new Dictionary<string, BsonValue>(),
        new Dictionary<string, BsonValue>(),
        Array.Empty<string>(),
        Array.Empty<string>(),
        new Dictionary<string, string>(),
        0,
        100,
        "updatedAt",
        false);
}
