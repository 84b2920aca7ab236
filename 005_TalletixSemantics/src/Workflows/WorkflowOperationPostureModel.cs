/*
 * Declares two immutable data records: one gathering facts about a workflow operation, the other
 * holding a schema version and string status and recommendation fields.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>
/// Nothing here validates input, so negative counts or null lists pass through unchecked.
/// </summary>
public sealed record WorkflowOperationPostureInput(
    bool CanStart,
    bool FactsComplete,
    IReadOnlyList<WorkflowOperationPreflightPostureFact> PreflightChecks,
    int PendingQueueItemCount,
    int InFlightWorkerItemCount,
    WorkflowOperationLedgerPostureFact Ledger,
    IReadOnlyList<WorkflowOperationAttentionPostureFact> AttentionGroups,
    IReadOnlyList<WorkflowOperationPhasePostureFact> Phases,
    IReadOnlyList<WorkflowOperationActionPostureFact> Actions,
    WorkflowOperationReconciliationPostureFact Reconciliation);

/// <summary>
/// Being positional with no defaults, every field must be supplied.
/// </summary>
public sealed record WorkflowOperationPostureProjection(
    int SchemaVersion,
    string Status,
    string StatusText,
    string StatusReasonCode,
    string CurrentRecommendation,
    string RecommendationCode);
