/*
 * Requeue outcomes differ from eligibility results: an outcome reports Requeued rather than Ready,
 * and adds Failed.
 */
namespace Talletix.Services;

public enum WorkflowLedgerRequeueStatus
{
    Requeued,
    AlreadyQueued,
    MissingMetadata,
    QueueUnavailable,
    TransitionRejected,
    Failed,
}

public enum WorkflowLedgerRequeueEligibilityStatus
{
    Ready,
    AlreadyQueued,
    MissingMetadata,
    QueueUnavailable,
    TransitionRejected,
}
