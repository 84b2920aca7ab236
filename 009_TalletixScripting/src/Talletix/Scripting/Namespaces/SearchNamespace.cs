/*
 * Gives scripts the workspace full-text index and the secret store as two g.* namespaces. Each
 * search call resolves the index through the Search property, so a closed workspace fails only
 * when a function runs, and hands its arguments to ISearchIndexService as given. index alone
 * reshapes its input: {_key: "a", n: 3, note: null} is indexed as _key "a" and n "3", with note
 * dropped.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.search: the workspace full-text index of text-field documents ("_key" names one, "_collection" groups it).</summary>
[ScriptNamespace("search", "The workspace full-text index: index documents of text fields and query them with Lucene syntax.")]
public sealed class SearchNamespace(ScriptContext ctx)
{
    private ISearchIndexService Search => ctx.Search ?? throw new InvalidOperationException("g.search requires an open workspace");

    /// <summary>Values that are not text are indexed as their JSON text; null fields are skipped.</summary>
    [Description("Indexes a document of fields; _key names it (re-indexing replaces it) and _collection groups it.")]
    public void index(Dictionary<string, object?> fields) =>
        Search.IndexDocument(fields.Where(f => f.Value != null)
            .ToDictionary(f => f.Key, f => f.Value as string ?? JsonSerializer.Serialize(f.Value)));

    /// <summary>
    /// limit and offset default to 20 and 0 when the script leaves them off; a null collection is
    /// passed on, leaving the scope to the service.
    /// </summary>
    [Description("Documents matching a Lucene query, best first: each has key, collection, score and fields.")]
    public List<SearchResult> query(string query, int limit = 20, int offset = 0, string? collection = null) =>
        Search.Query(query, limit, offset, collection);

    [Description("Removes the document with the given _key from the index.")]
    public void delete(string key) => Search.DeleteDocument(key);

    [Description("Removes every document of a collection from the index.")]
    public void deleteByCollection(string collection) => Search.DeleteByCollection(collection);

    /// <summary>
    /// A null collection is passed on as well, which the description takes to mean the whole index.
    /// </summary>
    [Description("The number of indexed documents in the collection, or in the whole index.")]
    public int count(string? collection = null) => Search.CountDocuments(collection);

    [Description("Empties the index.")]
    public void clear() => Search.Clear();
}

/// <summary>g.secrets: values kept in the workspace's secret store.</summary>
[ScriptNamespace("secrets", "Values from the secret store, read at run time.")]
public sealed class SecretsNamespace(ScriptContext ctx)
{
    /// <summary>
    /// A missing name returns null without touching the store, as does a context with no secret
    /// store.
    /// </summary>
    [Description("The secret stored under the name, or null.")]
    public string? getSecret(string? name = null) => name == null ? null : ctx.Secrets?.GetSecretValue(name);
}
