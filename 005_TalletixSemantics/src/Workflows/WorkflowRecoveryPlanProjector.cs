namespace Talletix.Semantics.Workflows;

/// <summary>
/// Recovery/control action kinds exchanged with an API or workbench.
/// The queue-ledger consistency actions share their values with <see cref="QueueLedgerConsistencyActionKinds"/>.
/// </summary>
public static class WorkflowRecoveryActionKinds
{
    public const string StartOperation = "start-operation";
    public const string StartWorkerPool = "start-worker-pool";
    public const string ResumeWorkers = "resume-workers";
    public const string RunOneWorker = "run-one-worker";
    public const string RetryQueueDeadLetter = "retry-queue-dead-letter";
    public const string RequeueLedgerRetryReady = "requeue-ledger-retry-ready";
    public const string MarkLedgerOnlyRetryReady = "mark-ledger-only-retry-ready";
    public const string AuditQueueLedgerDrift = "audit-queue-ledger-drift";
    public const string InspectMalformedQueueItems = QueueLedgerConsistencyActionKinds.InspectMalformedQueueItems;
    public const string ReleaseRunningBackedByPendingQueue =
        QueueLedgerConsistencyActionKinds.ReleaseRunningBackedByPendingQueue;
    public const string ReleaseExpiredRunningItems = QueueLedgerConsistencyActionKinds.ReleaseExpiredRunningItems;
    public const string RecreateMissingQueueWork = QueueLedgerConsistencyActionKinds.RecreateMissingQueueWork;
}

/// <summary>
/// Projects a read-only recovery plan from already-materialized operational facts.
/// Collecting Rampart, a worker, or the ledger belongs to an adapter; this type is deterministic.
/// </summary>
public interface IWorkflowRecoveryPlanProjector
{
    /// <summary>
    /// Deterministic and read-only. Options may be null, and the plan only describes actions
    /// without running them.
    /// </summary>
    WorkflowRecoveryPlanProjection Project(
        WorkflowRecoveryPlanningInput input,
        WorkflowRecoveryPlanningOptions? options = null);
}
