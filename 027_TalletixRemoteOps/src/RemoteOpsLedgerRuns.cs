/*
 * Reply records for ledger runs: a run summary, an overview with run and item counts by status,
 * state and stage plus lease and retry tallies, and a detail that joins one run to that overview
 * and per-stage state counts.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsLedgerRunSummary(
    string Id,
    string WorkflowName,
    string Status,
    string? Source,
    DateTime StartedAt,
    DateTime? FinishedAt,
    string? LastError,
    object? Metadata);

public sealed record RemoteOpsLedgerOverviewSummary(
    int TotalRuns,
    int TotalItems,
    IReadOnlyDictionary<string, int> RunCountsByStatus,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    IReadOnlyDictionary<string, int> ItemCountsByStage,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int AttentionCount);

public sealed record RemoteOpsLedgerRunDetail(
    RemoteOpsLedgerRunSummary Run,
    RemoteOpsLedgerOverviewSummary Overview,
    IReadOnlyList<RemoteOpsLedgerStageStateCount> StageStateCounts);
