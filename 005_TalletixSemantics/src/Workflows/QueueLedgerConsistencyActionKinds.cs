namespace Talletix.Semantics.Workflows;

/// <summary>
/// Explains why an operation is not cleanly represented in the static ONEmap map.
/// Findings are durable ONEmap ledger rows; a conclusion, existence boundary, and ordered next actions are
/// presented alongside them. This contract never exposes correlation keys or queue payloads.
/// </summary>
public static class QueueLedgerConsistencyActionKinds
{
    public const string InspectMalformedQueueItems = "inspect-malformed-queue-items";
    public const string ReleaseRunningBackedByPendingQueue = "release-running-backed-by-pending-queue";
    public const string ReleaseExpiredRunningItems = "release-expired-running-items";
    public const string RecreateMissingQueueWork = "recreate-missing-queue-work";
}
