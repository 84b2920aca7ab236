namespace Talletix.Services;

/// <summary>
/// Error kinds for recovery requests: invalid input, conflict, or an unavailable workspace.
/// </summary>
public enum WorkflowRecoveryErrorKind
{
    InvalidRequest,
    Conflict,
    WorkspaceUnavailable,
}

/// <summary>
/// Recovery action identifiers are fixed kebab-case strings, so changing one changes the identifier
/// itself.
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
    /// <summary>
    /// The longer names are wrapped onto a second line, but each value is still one string.
    /// </summary>
    public const string InspectMalformedQueueItems =
        "inspect-malformed-queue-items";
    public const string ReleaseRunningBackedByPendingQueue =
        "release-running-backed-by-pending-queue";
    public const string ReleaseExpiredRunningItems =
        "release-expired-running-items";
    public const string RecreateMissingQueueWork = "recreate-missing-queue-work";
}

/// <summary>
/// Recovery effect names are camelCase strings, unlike the kebab-case action kinds above.
/// </summary>
public static class WorkflowRecoveryEffects
{
    /// <summary>
    /// The Reads entries name what an action reads, and the rest name what it starts, runs or
    /// writes.
    /// </summary>
    public const string ReadsWorkspace = "readsWorkspace";
    public const string ReadsWorkspaceFile = "readsWorkspaceFile";
    public const string ReadsWorkers = "readsWorkers";
    public const string ReadsQueue = "readsQueue";
    public const string ReadsLedger = "readsLedger";
    public const string ReadsResults = "readsResults";
    public const string StartsWorkers = "startsWorkers";
    public const string ResumesWorkers = "resumesWorkers";
    public const string RunsWorkerItem = "runsWorkerItem";
    public const string RetriesQueueItem = "retriesQueueItem";
    public const string WritesQueue = "writesQueue";
    public const string WritesLedger = "writesLedger";
    public const string RunsWorkflowOperation = "runsWorkflowOperation";
}
