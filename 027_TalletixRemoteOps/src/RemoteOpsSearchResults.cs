namespace Talletix.RemoteOps;

public sealed record RemoteOpsSearchCollectionSummary(string Collection, int DocumentCount);

/// <summary>
/// One page of full-text hits; HasMore comes from probing one result past Take.
/// </summary>
public sealed record RemoteOpsSearchQueryResult(
    string Query,
    string? Collection,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<string>? Fields,
    IReadOnlyList<RemoteOpsSearchResultSummary> Items);

public sealed record RemoteOpsSearchResultSummary(
    string Key,
    string? Collection,
    double Score,
    IReadOnlyDictionary<string, string> Fields);
