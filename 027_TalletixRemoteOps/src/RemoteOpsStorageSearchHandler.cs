/*
 * Serves remote requests that read the open workspace's script store and search index: it lists
 * collections with per-collection counts, pages through and fetches store documents, and runs
 * search queries. Each public method first rejects parameter names outside its allowed set, then
 * resolves the store or search service from the workspace services, then reads and range-limits
 * its paging values, and finally returns a result record that carries totals and a has-more flag.
 * The workspace is read again on every call, so results follow whichever workspace is current.
 * Collection names are sorted case-insensitively in memory before paging, so pages come in a fixed
 * order.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using static Talletix.RemoteOps.RemoteOpsParameterReader;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsStorageSearchHandler
{
    private const int DefaultStorePageSize = 100;
    /// <summary>
    /// The public maximums are read by RemoteOpsSystemHandler.GetLimits, so the limits a client is
    /// told about are the same ones enforced here.
    /// </summary>
    public const int MaxStorePageSize = 1000;
    /// <summary>
    /// Each skip cap limits how far a client may page; the skip readers below accept 0 through this
    /// value and default to 0.
    /// </summary>
    private const int MaxStoreSkip = 1_000_000;
    private const int DefaultSearchPageSize = 25;
    public const int MaxSearchPageSize = 250;
    private const int MaxSearchSkip = 1_000_000;
    private const int DefaultCollectionPageSize = 100;
    public const int MaxCollectionPageSize = 1000;
    private const int MaxCollectionSkip = 1_000_000;
    /// <summary>
    /// Every call reads CurrentWorkspace, Store and Search through this reference, so nothing from
    /// an earlier workspace is kept between calls.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;

    public RemoteOpsStorageSearchHandler(IMcpWorkspaceServices workspaceServices)
    {
        _workspaceServices = workspaceServices;
    }

    public RemoteOpsStoreCollectionsResult GetStoreCollections(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["skip", "take"]);
        IScriptStoreRepository store = GetStoreRepository();
        int skip = GetCollectionSkipParam(parameters);
        int take = GetTakeParam(parameters, DefaultCollectionPageSize, MaxCollectionPageSize);
        // The whole name list is loaded and sorted before paging, so the reported total is exact
        // and "Alpha" and "alpha" sort together; each collection on the returned page then costs
        // one store.Count call.
        string[] allCollections = store.GetCollections().OrderBy(collection => collection, StringComparer.OrdinalIgnoreCase).ToArray();
        RemoteOpsStoreCollectionSummary[] page = allCollections.Skip(skip).Take(take).Select(collection => new RemoteOpsStoreCollectionSummary(collection, store.Count(collection))).ToArray();

        // HasMore example: with 250 collections, skip 100 and a page of 100 gives 200 < 250, which
        // is true; skip 200 and a page of 50 gives 250, which is false.
        return new RemoteOpsStoreCollectionsResult(
            _workspaceServices.CurrentWorkspace?.Name,
            _workspaceServices.CurrentWorkspace?.RootPath,
            allCollections.Length,
            skip,
            take,
            skip + page.Length < allCollections.Length,
            page);
    }

    public RemoteOpsStoreDocumentsPage GetStoreDocuments(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["collection", "skip", "take", "sortBy", "ascending"]);
        IScriptStoreRepository store = GetStoreRepository();
        string collection = GetRequiredCollectionName(parameters);
        int skip = GetStoreSkipParam(parameters);
        int take = GetTakeParam(parameters, DefaultStorePageSize, MaxStorePageSize);
        string sortBy = GetSortByParam(parameters);
        bool ascending = GetBoolParam(parameters, "ascending", false);
        // The total comes from a separate Count call rather than from the page, so the has-more
        // flag below compares against the whole collection.
        int totalCount = store.Count(collection);
        IEnumerable<StoreDocument> documents = store.List(collection, skip, take, sortBy, ascending);
        // Take(take) is applied again so the page never exceeds the requested size, even if List
        // returns more.
        RemoteOpsStoreDocumentSummary[] page = documents.Take(take).Select(CreateStoreDocumentSummary).ToArray();

        return new RemoteOpsStoreDocumentsPage(
            collection,
            totalCount,
            skip,
            take,
            skip + page.Length < totalCount,
            sortBy,
            ascending,
            page);
    }

    public RemoteOpsStoreDocumentGetResult GetStoreDocument(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["collection", "key"]);
        IScriptStoreRepository store = GetStoreRepository();
        string collection = GetRequiredCollectionName(parameters);
        string key = GetRequiredStringParam(parameters, "key");
        // A missing key does not throw; the result reports Found as false with a null document.
        StoreDocument? document = store.GetByKey(collection, key);
        return new RemoteOpsStoreDocumentGetResult(
            collection,
            key,
            document is not null,
            document is null ? null : CreateStoreDocumentSummary(document));
    }

    public RemoteOpsSearchCollectionsResult GetSearchCollections(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["skip", "take"]);
        ISearchIndexService search = GetSearchService();
        int skip = GetCollectionSkipParam(parameters);
        int take = GetTakeParam(parameters, DefaultCollectionPageSize, MaxCollectionPageSize);
        string[] allCollections = search.GetCollections().OrderBy(collection => collection, StringComparer.OrdinalIgnoreCase).ToArray();
        RemoteOpsSearchCollectionSummary[] page = allCollections.Skip(skip).Take(take).Select(collection => new RemoteOpsSearchCollectionSummary(collection, search.Count(collection))).ToArray();

        // The extra search.Count(null) value is whatever the search service counts when no
        // collection is given, reported next to the number of collection names.
        return new RemoteOpsSearchCollectionsResult(
            _workspaceServices.CurrentWorkspace?.Name,
            _workspaceServices.CurrentWorkspace?.RootPath,
            allCollections.Length,
            search.Count(null),
            skip,
            take,
            skip + page.Length < allCollections.Length,
            page);
    }

    public RemoteOpsSearchQueryResult SearchQuery(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["query", "queryString", "collection", "skip", "take", "fields", "searchFields"]);
        ISearchIndexService search = GetSearchService();
        // "query" takes precedence over "queryString"; the error names only 'query' even though
        // either name is accepted.
        string queryString = GetStringParam(parameters, "query") ?? GetStringParam(parameters, "queryString")
            ?? throw InvalidParams("Parameter 'query' is required.", new { parameter = "query" });
        string? collection = GetStringParam(parameters, "collection");
        int skip = GetSearchSkipParam(parameters);
        int take = GetTakeParam(parameters, DefaultSearchPageSize, MaxSearchPageSize);
        string[]? fields = GetSearchFieldsParam(parameters);
        // One extra result beyond take is requested to detect a further page without a second
        // query. For example, take 25 asks for 26; if 26 come back, HasMore is true and only 25
        // are returned.
        List<SearchResult> rawResults = search.Search(queryString, take + 1, skip, collection, fields);
        RemoteOpsSearchResultSummary[] page = rawResults.Take(take).Select(CreateSearchResultSummary).ToArray();

        // The total is counted for the same collection filter, which may be null when no
        // collection was given.
        return new RemoteOpsSearchQueryResult(
            queryString,
            collection,
            search.Count(collection),
            skip,
            take,
            rawResults.Count > take,
            fields,
            page);
    }

    /// <summary>
    /// The workspace is checked first so the error data tells "no workspace" (workspaceOpen false)
    /// apart from "workspace open but store missing"; both cases use code -32004.
    /// </summary>
    private IScriptStoreRepository GetStoreRepository()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false, available = false });
        }

        return _workspaceServices.Store ?? throw new RemoteOpsRpcException(-32004, "Store repository is not open.", new { workspaceOpen = true, available = false });
    }

    /// <summary>
    /// This is the same two-step check as GetStoreRepository, applied to the search index.
    /// </summary>
    private ISearchIndexService GetSearchService()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false, available = false });
        }

        return _workspaceServices.Search ?? throw new RemoteOpsRpcException(-32004, "Search index is not open.", new { workspaceOpen = true, available = false });
    }

    /// <summary>
    /// The last field is the UTF-8 byte length of SearchText, and a null SearchText counts as 0
    /// bytes.
    /// </summary>
    private static RemoteOpsStoreDocumentSummary CreateStoreDocumentSummary(StoreDocument document)
        => new(
            document.Key,
            document.CreatedAt,
            document.UpdatedAt,
            ParseStoreDocumentData(document),
            System.Text.Encoding.UTF8.GetByteCount(document.SearchText ?? string.Empty));

    /// <summary>
    /// Converts the BSON payload to JSON text and returns it as a JsonElement so it is serialized
    /// as structured data. Clone is required because the using statement disposes the JsonDocument,
    /// and elements of a disposed document cannot be read. If the text does not parse, the raw
    /// string is returned instead, so the document is still delivered.
    /// </summary>
    private static object? ParseStoreDocumentData(StoreDocument document)
    {
        string rawJson = StoreDocumentData.ToJson(document.BsonData);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(rawJson);
            JsonElement root = doc.RootElement;
            return root.Clone();
        }
        catch (JsonException)
        {
            return rawJson;
        }
    }

    private static RemoteOpsSearchResultSummary CreateSearchResultSummary(SearchResult result)
        => new(result.Key, result.Collection, result.Score, result.Fields);

    private static bool GetBoolParam(JsonElement? parameters, string name, bool defaultValue)
        => RemoteOpsParameterReader.GetBoolParam(parameters, name, defaultValue);

    private static int GetTakeParam(JsonElement? parameters, int defaultValue, int maxValue)
        => RemoteOpsParameterReader.GetTakeParam(parameters, defaultValue, maxValue);

    /// <summary>
    /// All three skip readers share the range 0 to 1,000,000 with a default of 0, but each uses its
    /// own constant so the ranges can be changed separately.
    /// </summary>
    private static int GetStoreSkipParam(JsonElement? parameters)
        => GetIntParam(parameters, "skip", 0, 0, MaxStoreSkip);

    private static int GetSearchSkipParam(JsonElement? parameters)
        => GetIntParam(parameters, "skip", 0, 0, MaxSearchSkip);

    private static int GetCollectionSkipParam(JsonElement? parameters)
        => GetIntParam(parameters, "skip", 0, 0, MaxCollectionSkip);

    private static int GetIntParam(JsonElement? parameters, string name, int defaultValue, int minValue, int maxValue)
        => RemoteOpsParameterReader.GetIntParam(parameters, name, defaultValue, minValue, maxValue);

    private static string? GetStringParam(JsonElement? parameters, string name)
        => RemoteOpsParameterReader.GetStringParam(parameters, name);

    /// <summary>
    /// Collection names are capped at 200 characters; a name of 201 characters is rejected with the
    /// limit included in the error data.
    /// </summary>
    private static string GetRequiredCollectionName(JsonElement? parameters)
    {
        string collection = GetRequiredStringParam(parameters, "collection");
        if (collection.Length > 200)
        {
            throw InvalidParams("Parameter 'collection' must be 200 characters or fewer.", new { parameter = "collection", maxLength = 200 });
        }

        return collection;
    }

    /// <summary>
    /// Matching ignores case, but the value passed on is always the canonical spelling. For
    /// example, "CREATEDAT" becomes "createdAt". When the parameter is absent, the default is
    /// "updatedAt".
    /// </summary>
    private static string GetSortByParam(JsonElement? parameters)
    {
        string sortBy = GetStringParam(parameters, "sortBy") ?? "updatedAt";
        return sortBy.ToLowerInvariant() switch
        {
            "key" => "key",
            "createdat" => "createdAt",
            "updatedat" => "updatedAt",
            _ => throw InvalidParams("Parameter 'sortBy' must be one of: updatedAt, createdAt, key.", new { parameter = "sortBy", value = sortBy }),
        };
    }

    /// <summary>
    /// Returns null when there is no params object or neither "fields" nor "searchFields" is
    /// present, and "fields" wins when both are given. An empty array can also come back, for
    /// example from "" or [" "], and it is passed to Search as-is rather than as null.
    /// </summary>
    private static string[]? GetSearchFieldsParam(JsonElement? parameters)
    {
        if (GetParamsObject(parameters) is not { } paramsObject)
        {
            return null;
        }

        JsonElement fields;
        if (paramsObject.TryGetProperty("fields", out JsonElement field))
        {
            fields = field;
        }
        else if (paramsObject.TryGetProperty("searchFields", out JsonElement searchField))
        {
            fields = searchField;
        }
        else
        {
            return null;
        }

        // A string value is split on commas, with entries trimmed and empty ones dropped: " title,
        // ,body " gives ["title", "body"].
        if (fields.ValueKind == JsonValueKind.String)
        {
            return (fields.GetString() ?? string.Empty)
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }

        if (fields.ValueKind == JsonValueKind.Array)
        {
            List<string> output = [];
            foreach (JsonElement item in fields.EnumerateArray())
            {
                // A single non-string element fails the whole parameter, while blank strings are
                // skipped quietly.
                if (item.ValueKind != JsonValueKind.String)
                {
                    throw InvalidParams("Parameter 'fields' must contain only strings.", new { parameter = "fields" });
                }

                string? value = item.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    output.Add(value.Trim());
                }
            }

            return output.ToArray();
        }

        // Any other JSON kind, including null, a number or an object, is rejected.
        throw InvalidParams("Parameter 'fields' must be a string or string array.", new { parameter = "fields" });
    }

    private static string GetRequiredStringParam(JsonElement? parameters, string name)
        => RemoteOpsParameterReader.GetRequiredStringParam(parameters, name);

    private static void RejectUnknownParams(JsonElement? parameters, IReadOnlyCollection<string> allowed)
        => RemoteOpsParameterReader.RejectUnknownParams(parameters, allowed);

    private static JsonElement? GetParamsObject(JsonElement? parameters)
        => RemoteOpsParameterReader.GetParamsObject(parameters);

    private static RemoteOpsRpcException InvalidParams(string message, object? data = null)
        => RemoteOpsParameterReader.InvalidParams(message, data);
}
