/*
 * Keeps script values as JSON documents, addressed by collection and key, in the workspace store
 * repository. put serializes any value to JSON text for Upsert; get turns the stored BSON back
 * into JSON and then into plain values through ScriptApi.FromJson, while list and search decode
 * each document's data with JsInterop.DeserializeJsonData instead. list, search, count and clear
 * fall back to the collection "default" when none is given, while put, get and delete require one.
 * Each call resolves the store afresh, so an unopened workspace fails only at call time.
 */
using System.ComponentModel;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.store: JSON documents in the workspace store, by collection and key. put, get and delete take the
/// collection first, as the JavaScript form g.store.put(collection, key, value) does.
/// </summary>
[ScriptNamespace("store", "Documents in the workspace store, by collection and key.")]
public sealed class StoreNamespace(ScriptContext ctx)
{
    private const string DefaultCollection = "default";

    private IScriptStoreRepository Store => ctx.Store ?? throw new InvalidOperationException("No workspace store is open.");

    [Description("Stores the value as the document under key in the collection, replacing any earlier one.")]
    public void put(string collection, string key, object? value) => Store.Upsert(collection, key, JsonSerializer.Serialize(value));

    /// <summary>The document's data, or null when the key is not stored.</summary>
    [Description("The document stored under key in the collection, or null.")]
    public object? get(string collection, string key)
    {
        // A miss returns null; a hit goes BSON to JSON text to plain values, so numbers come back
        // as doubles.
        var doc = Store.GetByKey(collection, key);
        return doc != null ? ScriptApi.FromJson(StoreDocumentData.ToJson(doc.BsonData)) : null;
    }

    /// <summary>Options: collection, skip (0) and take (100); newest updates first.</summary>
    [Description("Documents of a collection, newest first: options collection, skip (0) and take (100). Each has key, createdAt, updatedAt and data.")]
    public List<Dictionary<string, object?>> list(Dictionary<string, object?>? options = null) =>
        Store.List(Text(options, "collection") ?? DefaultCollection, ScriptApi.Number(options, "skip") ?? 0, ScriptApi.Number(options, "take") ?? 100, "updatedAt", false)
            .Select(ToDictionary).ToList();

    /// <summary>Options: collection, filter (required; each field must equal the document's value at that dotted path), skip and take.</summary>
    [Description("Documents whose fields equal every field of options.filter (dotted paths allowed); options collection, skip (0) and take (100).")]
    public List<Dictionary<string, object?>> search(Dictionary<string, object?> options)
    {
        // A missing filter and an explicit null filter both throw before the store is touched.
        if (!options.TryGetValue("filter", out var filterValue) || filterValue == null)
            throw new InvalidOperationException("filter is required in options");
        // The filter goes from script value to System.Text.Json text to a LiteDB document, so its
        // fields become BSON values the query compares: {"status": "done"} asks for documents
        // whose status equals "done".
        var filter = LiteDB.JsonSerializer.Deserialize(JsonSerializer.Serialize(filterValue)).AsDocument;
        // Only EqualsTo, Skip and Take are set on the empty query; skip and take are truncated, so
        // 2.9 becomes 2.
        return Store.Query(Text(options, "collection") ?? DefaultCollection, StoreDocumentQuery.Empty with
        {
            EqualsTo = filter.ToDictionary(field => field.Key, field => field.Value),
            Skip = ScriptApi.Number(options, "skip") ?? 0,
            Take = ScriptApi.Number(options, "take") ?? 100
        }).Select(ToDictionary).ToList();
    }

    [Description("Deletes the document under key in the collection; true when one was deleted.")]
    public bool delete(string collection, string key) => Store.Delete(collection, key);

    /// <summary>
    /// A null collection counts the "default" collection, not the whole store.
    /// </summary>
    [Description("The number of documents in the collection (default \"default\").")]
    public int count(string? collection = null) => Store.Count(collection ?? DefaultCollection);

    [Description("Deletes every document of the collection (default \"default\").")]
    public void clear(string? collection = null) => Store.Clear(collection ?? DefaultCollection);

    [Description("The names of the store's collections.")]
    public List<string> collections() => Store.GetCollections().ToList();

    /// <summary>
    /// Timestamps use the round-trip "o" format, so scripts get ISO 8601 text with full precision.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(StoreDocument doc) => new()
    {
        ["key"] = doc.Key,
        ["createdAt"] = doc.CreatedAt.ToString("o"),
        ["updatedAt"] = doc.UpdatedAt.ToString("o"),
        ["data"] = JsInterop.DeserializeJsonData(StoreDocumentData.ToJson(doc.BsonData))
    };

    /// <summary>
    /// Values that are not strings, such as a number given for collection, read as null, so the
    /// caller falls back to the default collection.
    /// </summary>
    private static string? Text(Dictionary<string, object?>? options, string name) =>
        options != null && options.TryGetValue(name, out var value) ? value as string : null;
}
