namespace Talletix.Scripting;

/// <summary>
/// The workspace full-text index (g.search, the search pane and Remote Ops). A document is a set of
/// text fields; "_key" names it (re-indexing a key replaces it) and "_collection" groups it.
/// </summary>
public interface ISearchIndexService
{
    void IndexDocument(Dictionary<string, string> fields);
    /// <summary>Lucene query syntax over <paramref name="fields"/>, or over every indexed field when null.</summary>
    List<SearchResult> Search(string queryString, int limit = 20, int offset = 0, string? collection = null, string[]? fields = null);
    List<SearchResult> Query(string queryString, int limit = 20, int offset = 0, string? collection = null)
        => Search(queryString, limit, offset, collection);
    void DeleteDocument(string key);
    void DeleteByCollection(string collection);
    /// <summary>Documents in the collection, or in the whole index when null.</summary>
    int Count(string? collection);
    int CountDocuments(string? collection) => Count(collection);
    IEnumerable<string> GetCollections();
    void Clear();
}

/// <summary>One search hit: the document's key, collection, score and stored fields.</summary>
public sealed record SearchResult(string Key, string? Collection, double Score, Dictionary<string, string> Fields);
