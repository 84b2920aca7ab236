/*
 * Immutable records that carry paged listings of ledger items and of store collections, each
 * holding its items alongside skip, take and count figures.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// TotalCount and FilteredCount are kept apart, so one page can report how many items exist both
/// before and after filtering.
/// </summary>
public sealed record RemoteOpsLedgerItemsPage(
    IReadOnlyList<RemoteOpsLedgerItemSummary> Items,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore);

public sealed record RemoteOpsLedgerItemSummary(
    string Id,
    string WorkflowName,
    string ItemKey,
    string ItemType,
    string RunId,
    string Stage,
    string State,
    int Priority,
    int AttemptCount,
    int? MaxAttempts,
    DateTime? NextRetryAt,
    string? LeaseOwner,
    DateTime? LeaseExpiresAt,
    string? LastError,
    string? LastErrorType,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    object? Metadata);

public sealed record RemoteOpsStoreCollectionsResult(
    string WorkspaceName,
    string? WorkspacePath,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<RemoteOpsStoreCollectionSummary> Items);
