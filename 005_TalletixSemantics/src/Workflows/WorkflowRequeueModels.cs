/*
 * Fixed bounds and string codes for requeue reconciliation: the limits cap event count, JSON input
 * size, queue rows per state and text lengths, and the statuses name each eligibility or
 * reconciliation outcome.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>Explicit limits for requeue reconciliation inputs and reports.</summary>
public static class WorkflowRequeueLimits
{
    public const int MaximumEventCount = 10_000;
    /// <summary>
    /// 1_048_576 is 1024 × 1024, one mebibyte.
    /// </summary>
    public const int MaximumJsonLength = 1_048_576;
    public const int MaximumQueueRowsPerState = 1_000;
    public const int MaximumIdentifierLength = 256;
    public const int MaximumItemKeyLength = 4_096;
    public const int MaximumDisplayTextLength = 512;
}

/// <summary>Stable requeue eligibility and reconciliation status values.</summary>
public static class WorkflowRequeueEligibilityStatuses
{
    /// <summary>
    /// Values are camelCase, unlike the kebab-case run reconciliation codes.
    /// </summary>
    public const string Ready = "ready";
    public const string AlreadyQueued = "alreadyQueued";
    public const string MissingMetadata = "missingMetadata";
    public const string QueueUnavailable = "queueUnavailable";
    public const string QueueSnapshotIncomplete = "queueSnapshotIncomplete";
    public const string TransitionRejected = "transitionRejected";
}
