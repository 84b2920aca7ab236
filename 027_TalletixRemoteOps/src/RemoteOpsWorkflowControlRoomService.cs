/*
 * Immutable records hold a control-room snapshot: counts for the latest run's ledger and leases,
 * plus queue totals that carry a list of per-queue entries.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// LatestRunStartedAt is nullable, so a snapshot can have no start time.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomRun(
  string LatestRunId,
  string LatestRunStatus,
  DateTime? LatestRunStartedAt,
  int TotalLedgerItems,
  int RunningLedgerItems,
  int RetryReadyCount,
  int ActiveLeaseCount,
  int ExpiredLeaseCount,
  int ProblemLedgerItems,
  int LedgerAttentionCount);

public sealed record RemoteOpsWorkflowControlRoomQueues(
  int TotalCount,
  int PendingCount,
  int CheckedOutCount,
  int DeadLetterCount,
  IReadOnlyList<RemoteOpsWorkflowControlRoomQueue> Items);

/// <summary>
/// Error is nullable, and CountsByState maps each state name to its count.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomQueue(
  string Name,
  string Pattern,
  bool Exists,
  string Status,
  int PendingCount,
  int CheckedOutCount,
  int CompletedCount,
  int DeadLetterCount,
  IReadOnlyDictionary<string, int> CountsByState,
  string? Error,
  IReadOnlyList<string> OperationTitles);
