/*
 * Record holding one page of collection summaries, with workspace name and path, totals, paging
 * values and a nullable Items list.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsSearchCollectionsResult(
    string? WorkspaceName,
    string? WorkspacePath,
    int TotalCount,
    int TotalDocumentCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<RemoteOpsSearchCollectionSummary>? Items);
