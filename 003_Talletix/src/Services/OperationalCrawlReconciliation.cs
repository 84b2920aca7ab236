/*
 * An immutable snapshot of one workflow run's item counts, broken down by stage state, fetch
 * outcome and parse-index handoff.
 */
namespace Talletix.Services;

/// <summary>
/// The trailing handoff fields default to zero and "unknown", so callers may omit them.
/// </summary>
public sealed record OperationalCrawlReconciliation(
    string RunId,
    string WorkflowName,
    int TotalItems,
    IReadOnlyList<OperationalWorkflowStageStateCount> StageStateCounts,
    int FetchProcessedCount,
    int FetchSkippedCount,
    int FetchDeadCount,
    int FetchRetryReadyCount,
    int FetchRunningCount,
    int FetchLeasedCount,
    int ParseIndexQueuedCount,
    int ParseIndexCompletedCount,
    int ParseIndexReceivedCount = 0,
    int FetchToParseMissingCount = 0,
    int ParseIndexBacklogCount = 0,
    int HandoffAttentionCount = 0,
    string HandoffStatus = "unknown");
