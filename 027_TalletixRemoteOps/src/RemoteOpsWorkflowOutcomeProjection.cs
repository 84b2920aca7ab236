/*
 * Immutable record types that carry workflow outcome counts and control-room captured-result
 * summaries; they hold data only and compute nothing.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkflowOutcomeProjection(
    int PendingCount,
    int InFlightCount,
    int SucceededCount,
    int SkippedCount,
    int RetryReadyCount,
    int FailedCount,
    int OtherCount,
    IReadOnlyList<RemoteOpsWorkflowOutcomeGroup> Groups);

/// <summary>
/// Pairs four text keys with a single Count.
/// </summary>
public sealed record RemoteOpsWorkflowOutcomeGroup(
    string Stage,
    string State,
    string Reason,
    string Cohort,
    int Count);

/// <summary>
/// Error is the only nullable member, so a null value is valid next to the counts.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomCapturedResults(
    bool Available,
    int TotalCount,
    int CompletedCount,
    int FailedCount,
    int CancelledCount,
    int PayloadTooLargeCount,
    IReadOnlyList<RemoteOpsWorkflowControlRoomCount> CountsByStatus,
    IReadOnlyList<RemoteOpsWorkflowControlRoomCount> CountsBySourceKind,
    IReadOnlyList<RemoteOpsWorkflowControlRoomCount> CountsByQueue,
    IReadOnlyList<RemoteOpsWorkflowControlRoomCapturedResultSample> FailedSamples,
    string? Error);

/// <summary>
/// Used for the status, source-kind and queue breakdowns of the captured results.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomCount(string Name, int Count);
