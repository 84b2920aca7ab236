
/*
 * Declares positional records that carry workflow ledger data: whole-ledger totals with counts
 * keyed by run status, item state and stage, one run's summary, and a run detail built from that
 * summary plus stage and state counts, a crawl reconciliation and attention items.
 */
namespace Talletix.Services;

public sealed record OperationalWorkflowLedgerSummary(
    int TotalRuns,
    int TotalItems,
    IReadOnlyDictionary<string, int> RunCountsByStatus,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    IReadOnlyDictionary<string, int> ItemCountsByStage,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int AttentionCount);

/// <summary>
/// FinishedAt and LastError are nullable, so a summary can describe a run with no finish time or no
/// recorded error.
/// </summary>
public sealed record OperationalWorkflowRunSummary(
    string Id,
    string WorkflowName,
    string Status,
    string Source,
    DateTime StartedAt,
    DateTime? FinishedAt,
    string? LastError);

/// <summary>
/// The run detail nests the run summary rather than repeating its fields.
/// </summary>
public sealed record OperationalWorkflowRunDetail(
    OperationalWorkflowRunSummary Run,
    IReadOnlyList<OperationalWorkflowStageStateCount> StageStateCounts,
    OperationalCrawlReconciliation Reconciliation,
    IReadOnlyList<OperationalAttentionItem> AttentionItems);

public sealed record OperationalWorkflowStageStateCount(
    string Stage,
    string State,
    int Count,
    int ProblemCount);
