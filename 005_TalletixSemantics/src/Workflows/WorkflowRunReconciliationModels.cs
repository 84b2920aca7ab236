/*
 * String vocabulary and bounds for workflow run reconciliation: statuses for a run's overall
 * state, the names of the fact sources it draws on, issue codes, next-action codes, and limits on
 * facts per source, handoffs, issues and identifier length.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>Stable reconciliation statuses. Calm is modeled separately from completion.</summary>
public static class WorkflowRunReconciliationStatuses
{
    /// <summary>
    /// Several values repeat across classes: "no-run" and "waiting" match
    /// WorkflowRunHandoffStatuses, and "running", "completed" and "cancelled" match
    /// WorkflowRunStatuses, so a bare string does not show which vocabulary it came from.
    /// </summary>
    public const string NoRun = "no-run";
    public const string Running = "running";
    public const string Waiting = "waiting";
    public const string NeedsAttention = "needs-attention";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string Inconclusive = "inconclusive";
}

/// <summary>Stable source names used by the reconciliation model.</summary>
public static class WorkflowRunReconciliationSources
{
    public const string Ledger = "ledger";
    public const string Queue = "queue";
    public const string Worker = "worker";
    public const string Disposition = "disposition";
    public const string Handoff = "handoff";
    public const string Run = "run";
}

/// <summary>Stable issue codes reported by reconciliation.</summary>
public static class WorkflowRunReconciliationIssueCodes
{
    public const string LedgerFactsIncomplete = "ledger-facts-incomplete";
    public const string LedgerTotalMismatch = "ledger-total-mismatch";
    public const string SourceFactsIncomplete = "source-facts-incomplete";
    public const string SourceFactsNotRunScoped = "source-facts-not-run-scoped";
    public const string RetryReady = "retry-ready";
    public const string LedgerFailure = "ledger-failure";
    public const string LedgerOther = "ledger-other";
    public const string ExpiredLease = "expired-lease";
    public const string LedgerAttention = "ledger-attention";
    public const string QueueDeadLetter = "queue-dead-letter";
    public const string WorkerFailure = "worker-failure";
    public const string CircuitOpen = "circuit-open";
    public const string CircuitRejected = "circuit-rejected";
    public const string Quarantined = "quarantined";
    public const string DownstreamFailure = "downstream-failure";
    public const string HandoffGap = "handoff-gap";
    public const string HandoffProblem = "handoff-problem";
    public const string TerminalRunHasActiveWork = "terminal-run-has-active-work";
}

/// <summary>Stable next-action codes produced by reconciliation.</summary>
public static class WorkflowRunReconciliationActionCodes
{
    public const string None = "none";
    public const string StartRun = "start-run";
    public const string Monitor = "monitor";
    public const string Resume = "resume";
    public const string InspectRecovery = "inspect-recovery";
    public const string CollectExactRunFacts = "collect-exact-run-facts";
    public const string InspectRun = "inspect-run";
}

/// <summary>Bounds that keep reconciliation suitable for interactive recovery.</summary>
public static class WorkflowRunReconciliationLimits
{
    public const int MaximumFactsPerSource = 1000;
    public const int MaximumHandoffs = 1000;
    /// <summary>
    /// Tied to WorkflowRecoveryPlanningLimits.DefaultActionLimit, currently 100, so changing that
    /// constant changes this cap too.
    /// </summary>
    public const int MaximumIssues = WorkflowRecoveryPlanningLimits.DefaultActionLimit;
    /// <summary>
    /// This limit is 256, but WorkflowRecoveryPlanningLimits.MaximumIdentifierLength is 128, so an
    /// identifier of length 200 passes this bound yet exceeds the recovery planner's.
    /// </summary>
    public const int MaximumIdentifierLength = 256;
}
