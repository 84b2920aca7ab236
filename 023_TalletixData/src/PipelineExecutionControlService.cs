/*
 * Defines immutable records for operator control of a pipeline run's queue: the request, a receipt
 * that tallies item outcomes, and snapshots of deferred items and schedulability. They hold data
 * only, with no behavior.
 */
namespace Talletix.Data;

/// <summary>
/// Carries an operator's queue-control request for one run. ItemIds and Reason default to null and
/// MaxItems to 100, and the record itself does not validate any value.
/// </summary>
public sealed record PipelineExecutionControlRequest(
    string RunId,
    string Action,
    string PreviewHash,
    string IdempotencyKey,
    bool Confirm,
    IReadOnlyList<string>? ItemIds = null,
    int MaxItems = 100,
    string? Reason = null
);

/// <summary>
/// One operator queue-control execution receipt.
/// </summary>
public sealed record PipelineExecutionControlResult(
    string ActionId,
    string RunId,
    string Action,
    bool Created,
    bool Reused,
    string Status,
    int Requested,
    int Changed,
    int Unchanged,
    int Failed,
    int Unresolved,
    IReadOnlyList<string> Errors,
    PipelineWorkflowLifecycleSummary? Lifecycle,
    DateTimeOffset ExecutedAt
);

/// <summary>
/// A queue item intentionally withheld until a given instant.
/// </summary>
public sealed record QueueDeferredItem(string QueueName, string GroupKey, DateTimeOffset DeferredUntil, string Reason);

/// <summary>Current queue schedulability.</summary>
public sealed record QueueSchedulingStatus(
    int PendingCount,
    int EligibleCount,
    int HeldItemCount,
    int HeldGroupCount,
    DateTimeOffset? NextEligibleAt,
    string? Reason
);
