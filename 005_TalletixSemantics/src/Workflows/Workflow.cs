/*
 * Declares immutable positional records that carry workflow operation summaries (counts, statuses,
 * severity, actions); they hold no logic beyond the value equality and init-only properties
 * records provide.
 */
namespace Talletix.Semantics.Workflows;

public sealed record WorkflowOperationLedgerPostureFact(
    int TotalItems,
    int RetryReadyCount,
    int ActiveLeaseCount,
    int InFlightItemCount,
    string LatestRunStatus);

public sealed record WorkflowOperationAttentionPostureFact(
    string Severity,
    int Count,
    string RecommendedAction);

public sealed record WorkflowOperationPhasePostureFact(
    string Status,
    int PendingCount,
    int RunningCount,
    string NextAction);

/// <summary>
/// No check here ties DisabledReason to Enabled; both are set independently by the constructor.
/// </summary>
public sealed record WorkflowOperationActionPostureFact(
    string Title,
    string Kind,
    bool Enabled,
    bool Recommended,
    string DisabledReason);

public sealed record WorkflowOperationReconciliationPostureFact(
    string Status,
    bool HasActiveWork,
    bool CompletionProven);
