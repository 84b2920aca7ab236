/*
 * Immutable records hold facts about workflow operations, such as ledger counts, stage problems,
 * reconciliation counts, queues and workers, and gather them into one projection input value.
 */
using System.Collections.Generic;

namespace Talletix.Semantics.Workflows;

/// <summary>
/// Record equality compares the queue name, the existence flag and both worker counts.
/// </summary>
public sealed record WorkflowOperationAttentionWorkerFact(string Queue, bool Exists, int ActiveWorkers, int ActiveRunOneCount);
public sealed record WorkflowOperationAttentionStageProblemFact(string Stage, int ProblemCount);
public sealed record WorkflowOperationAttentionReconciliationFact(int FetchProcessedCount, int ParseIndexQueuedCount, int ParseIndexCompletedCount);
/// <summary>
/// The record's value equality compares its two lists by reference, not by their contents.
/// </summary>
public sealed record WorkflowOperationAttentionProjectionInput(
    bool FactsComplete,
    int BlockingPreflightCheckCount,
    bool LedgerAvailable,
    int LedgerRetryReadyCount,
    int LedgerExpiredLeaseCount,
    IReadOnlyList<WorkflowOperationAttentionStageProblemFact> StageProblems,
    WorkflowOperationAttentionReconciliationFact Reconciliation,
    int WorkflowMapIssueCount,
    int ProblemModuleCount,
    int CodeLikeProblemModuleCount,
    int NotAttemptedModuleCount,
    IReadOnlyList<WorkflowOperationAttentionQueueFact> Queues,
    IReadOnlyList<WorkflowOperationAttentionWorkerFact> Workers);
