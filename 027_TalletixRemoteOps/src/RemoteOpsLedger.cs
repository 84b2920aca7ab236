/*
 * Immutable records that carry a run's item tallies by state, stage and stage-state pair, and a
 * reconciliation result bundling those tallies with fetch, parse-index and outcome views.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>
/// Record equality compares the dictionary and list members by reference, not by content.
/// </summary>
public sealed record RemoteOpsLedgerRunCounts(
    string RunId,
    string WorkflowName,
    int TotalItems,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    IReadOnlyDictionary<string, int> ItemCountsByStage,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int AttentionCount,
    IReadOnlyList<RemoteOpsLedgerStageStateCount> StageStateCounts);

/// <summary>
/// Compared by value, so two entries with equal fields are equal.
/// </summary>
public sealed record RemoteOpsLedgerStageStateCount(
    string Stage,
    string State,
    int Count,
    int ProblemCount);

public sealed record RemoteOpsLedgerRunReconciliationResult(
    string RunId,
    string WorkflowName,
    int TotalItems,
    IReadOnlyList<RemoteOpsLedgerStageStateCount> StageStateCounts,
    RemoteOpsLedgerFetchReconciliation Fetch,
    RemoteOpsLedgerParseIndexReconciliation ParseIndex,
    RemoteOpsWorkflowOutcomeProjection Outcomes);
