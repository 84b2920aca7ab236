/*
 * Plain value records carrying per-workflow facts: preflight check statuses, attention and
 * control-room queue counts, worker activity, ledger availability and counts, captured-result
 * availability, failures and attention items. They hold no logic, and counts are taken as given.
 */
namespace Talletix.Semantics.Workflows;

public sealed record WorkflowOperationPreflightPostureFact(string CheckId, string Status);

public sealed record WorkflowOperationAttentionQueueFact(string Queue, bool Exists, int PendingCount, int DeadLetterCount);

public sealed record WorkflowControlRoomQueueFact(string Queue, int PendingCount, int CheckedOutCount, int DeadLetterCount);

public sealed record WorkflowControlRoomWorkerFact(string Worker, string Queue, bool Running, int InFlightCount);

/// <summary>
/// Available tells whether the ledger could be read. The stage and state counts share the shape
/// that WorkflowOutcomeProjector folds.
/// </summary>
public sealed record WorkflowControlRoomLedgerFact(
    bool Available, int TotalItems, int RetryReadyCount, int ExpiredLeaseCount,
    IReadOnlyList<WorkflowStageStateCount> StageStateCounts);

public sealed record WorkflowControlRoomCapturedResultsFact(bool Available, int Count);

public sealed record WorkflowControlRoomFailureFact(int Count, string LatestDetail);

public sealed record WorkflowControlRoomAttentionFact(string Severity, string Title, int Count);
