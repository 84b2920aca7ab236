/*
 * Input, option and output records for the workflow operation views: control room, attention
 * groups, focus areas, module progress, actions, phases, preflight checks and recovery plans. Each
 * Input record carries facts, each Projection holds a display row, and each PlanProjection wraps a
 * list of them. The action and recovery inputs reuse the run queue and worker facts from the
 * reconciliation contracts, and the phase input takes stage and state counts.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>The operator-decision view of the active workflow: its status and short hints.</summary>
public sealed record WorkflowControlRoomProjection(string ActiveWorkflowName, string Status, IReadOnlyList<string> Hints);

public sealed record WorkflowOperationAttentionGroupProjection(string Severity, string Title, string Detail, int Count);

public sealed record WorkflowOperationAttentionPlanProjection(IReadOnlyList<WorkflowOperationAttentionGroupProjection> Groups);

/// <summary>
/// Focus areas take phase projections already built, so phases must be projected before focus
/// areas.
/// </summary>
public sealed record WorkflowOperationFocusAreaProjectionInput(
    IReadOnlyList<string> DeclaredWorkflows, IReadOnlyList<WorkflowOperationPhaseProjection> Phases);

public sealed record WorkflowOperationFocusAreaProjection(string Title, IReadOnlyList<WorkflowOperationPhaseProjection> Phases);

public sealed record WorkflowOperationFocusAreaPlanProjection(IReadOnlyList<WorkflowOperationFocusAreaProjection> FocusAreas);

public sealed record WorkflowOperationModuleProgressFact(string Module, string ObservationState, string JobState, bool MonitorPredicate, string FailureText);

public sealed record WorkflowOperationModuleProgressProjectionInput(IReadOnlyList<WorkflowOperationModuleProgressFact> Modules);

public sealed record WorkflowOperationModuleProgressProjection(string Module, string State, string FailureKind);

public sealed record WorkflowOperationModuleProgressPlanProjection(IReadOnlyList<WorkflowOperationModuleProgressProjection> Modules);

public sealed record WorkflowOperationActionProjectionInput(
    string OperationId, bool CanStart, IReadOnlyList<WorkflowRunQueueFact> Queues, IReadOnlyList<WorkflowRunWorkerFact> Workers);

/// <summary>
/// Omitting the option gives the limit from WorkflowOperationActionProjectionLimits.
/// </summary>
public sealed record WorkflowOperationActionProjectionOptions(int MaximumActions = WorkflowOperationActionProjectionLimits.MaximumActions);

public sealed record WorkflowOperationActionProjection(string Kind, string Title, string Detail, bool Enabled, bool Recommended);

public sealed record WorkflowOperationActionPlanProjection(IReadOnlyList<WorkflowOperationActionProjection> Actions);

public sealed record WorkflowOperationPhaseProjectionInput(
    string WorkflowName, string OperationId, string Stage, IReadOnlyList<WorkflowStageStateCount> StageStateCounts);

public sealed record WorkflowOperationPhaseProjection(
    string PhaseKey, string CurrentAttemptKey, string Title, string Status, int PendingCount, int RunningCount, string NextAction);

/// <summary>
/// CanStart is carried beside the checks rather than derived from them in this record.
/// </summary>
public sealed record WorkflowOperationPreflightPlanProjection(IReadOnlyList<WorkflowOperationPreflightCheckProjection> Checks, bool CanStart);

/// <summary>
/// LedgerRetryReadyCount arrives as a single total, while queues and workers come as per-source
/// facts.
/// </summary>
public sealed record WorkflowRecoveryPlanningInput(
    string OperationId, IReadOnlyList<WorkflowRunQueueFact> Queues, IReadOnlyList<WorkflowRunWorkerFact> Workers, int LedgerRetryReadyCount);

/// <summary>
/// Omitting the option gives the default from WorkflowRecoveryPlanningLimits.
/// </summary>
public sealed record WorkflowRecoveryPlanningOptions(int ActionLimit = WorkflowRecoveryPlanningLimits.DefaultActionLimit);

public sealed record WorkflowRecoveryActionProjection(string Kind, string Title, string Detail, IReadOnlyList<string> Effects);

public sealed record WorkflowRecoveryPlanProjection(IReadOnlyList<WorkflowRecoveryActionProjection> Actions);
