namespace Talletix.Semantics.Workflows;

/// <summary>
/// Protected, persisted operation-start preflight read models. They are safe to cache and return to
/// an unfiltered authenticated caller; tenant/workspace scope is enforced before invoking or serving.
/// </summary>
public static class WorkflowOperationPostureLimits
{
    public const int MaximumPreflightChecks = 128;
    public const int MaximumAttentionGroups = 256;
    public const int MaximumPhases = 256;
    public const int MaximumActions = 256;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumTitleLength = 256;
    public const int MaximumDetailLength = 1_024;
}

/// <summary>Stable posture statuses. Unknown means evidence was absent or incomplete, not healthy.</summary>
public static class WorkflowOperationPostureStatuses
{
    public const string Unknown = "unknown";
    public const string Ready = "ready";
    public const string Running = "running";
    public const string Paused = "paused";
    public const string Resumable = "resumable";
    public const string NeedsAttention = "needs-attention";
    public const string Blocked = "blocked";
    public const string Complete = "complete";
}

/// <summary>Stable evidence-code vocabulary shared by operators and tests.</summary>
public static class WorkflowOperationPostureReasonCodes
{
    public const string FactsIncomplete = "facts-incomplete";
    public const string BlockingPreflight = "blocking-preflight";
    public const string ReconciliationRunning = "reconciliation-running";
    public const string ActiveWork = "active-work";
    public const string Attention = "attention";
    public const string ReconciliationAttention = "reconciliation-attention";
    public const string ResumableWork = "resumable-work";
    public const string ReconciliationWaitingActive = "reconciliation-waiting-active";
    public const string ReconciliationWaitingIdle = "reconciliation-waiting-idle";
    public const string CompletionProven = "completion-proven";
    public const string StartReady = "start-ready";
    public const string ReconciliationInconclusive = "reconciliation-inconclusive";
    public const string LedgerRunComplete = "ledger-run-complete";
    public const string LedgerRunPaused = "ledger-run-paused";
    public const string NoEvidence = "no-evidence";
}

/// <summary>
/// StatusFallback applies only when no more specific recommendation was generated.
/// </summary>
public static class WorkflowOperationRecommendationCodes
{
    public const string FactsIncomplete = "facts-incomplete";
    public const string BlockingPreflight = "blocking-preflight";
    public const string UrgentAttention = "urgent-attention";
    public const string ResumablePhase = "resumable-phase";
    public const string RecommendedAction = "recommended-action";
    public const string ActivePhase = "active-phase";
    public const string QueueBacklog = "queue-backlog";
    public const string InformationalAttention = "informational-attention";
    public const string DisabledStart = "disabled-start";
    public const string InspectOnly = "inspect-only";
    public const string StatusFallback = "status-fallback";
}

/// <summary>
/// Deterministically folds already-projected, non-authoritative operational facts without new I/O.
/// Run status cannot override a specifically generated restart/finalization recommendation.
/// </summary>
public interface IWorkflowOperationPostureProjector
{
    /// <summary>
    /// Run status never replaces a restart or finalization recommendation the projector has already
    /// generated.
    /// </summary>
    WorkflowOperationPostureProjection Project(WorkflowOperationPostureInput input);
}
