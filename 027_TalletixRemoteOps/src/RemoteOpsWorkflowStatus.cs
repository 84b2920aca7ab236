/*
 * Sealed positional records that only carry summary data: worker totals with per-queue rows, and
 * ledger counts split by stage state.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// The four totals are separate values from Items, and nothing here checks that they match the
/// list.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomWorkers(
    int TotalCount,
    int ActiveCount,
    int InFlightCount,
    int FailedCount,
    IReadOnlyList<RemoteOpsWorkflowControlRoomWorker> Items);

/// <summary>
/// ScriptPath is the only member that may be null.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomWorker(
    string Queue,
    bool Exists,
    string? ScriptPath,
    string Status,
    int Concurrency,
    int ActiveWorkers,
    int ActiveRunOneCount,
    int InFlightItems,
    int Processed,
    int Failed,
    int Remaining,
    bool Paused,
    IReadOnlyList<string> OperationTitles);

public sealed record RemoteOpsWorkflowControlRoomLedger(
    int TotalItems,
    int RunningItems,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int ProblemItems,
    int AttentionCount,
    IReadOnlyList<RemoteOpsLedgerStageStateCount> StageStateCounts);
