namespace Talletix.Data;

/// <summary>
/// One stored captured result; the fields mirror CapturedResultUpsert with the id and both
/// timestamps always set.
/// </summary>
public sealed record CapturedResult
{
    public string ResultId { get; init; } = string.Empty;
    public string? IdempotencyKey { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string? Status { get; init; }
    public string? SourceKind { get; init; }
    public string? TaskId { get; init; }
    public string? ToolName { get; init; }
    public string? ScriptPath { get; init; }
    public string? QueueName { get; init; }
    public string? QueueItemKey { get; init; }
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? LedgerItemId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public int? Attempt { get; init; }
    public string? PayloadJson { get; init; }
    public bool PayloadTooLarge { get; init; }
    public int PayloadBytes { get; init; }
    public string? PayloadRef { get; init; }
    public string? ErrorJson { get; init; }
    public string? SourceMetadataJson { get; init; }
}

/// <summary>
/// Created is false when an existing row (same id or idempotency key) was updated.
/// </summary>
public sealed record CapturedResultSaveResult(string ResultId, bool Created);

/// <summary>
/// TotalCount counts every stored result, FilteredCount those matching the query.
/// </summary>
public sealed record CapturedResultPage(
    IReadOnlyList<CapturedResult> Items,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore);

/// <summary>
/// Counts over the results matching a query; status matching ignores case.
/// </summary>
public sealed record CapturedResultSummary(
    int FilteredCount,
    int CompletedCount,
    int FailedCount,
    int CancelledCount,
    int PayloadTooLargeCount,
    IReadOnlyDictionary<string, int> CountsByStatus,
    IReadOnlyDictionary<string, int> CountsBySourceKind,
    IReadOnlyDictionary<string, int> CountsByQueue);
