/*
 * Immutable records for inspecting queue items and deleting one: a preview reports whether the
 * item was found and can be deleted, with counts, a hash and confirmation text, and a result
 * reports success with an optional hash.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// Payload and PayloadText are both nullable, so a summary may carry either form, both or neither.
/// </summary>
public sealed record RemoteOpsQueueItemSummary(
    string ItemId,
    string State,
    int Priority,
    string? GroupKey,
    int Attempts,
    int MaxRetries,
    DateTime EnqueuedAt,
    DateTime? LastAttemptAt,
    string? LastError,
    int PayloadBytes,
    object? Payload,
    string? PayloadText);

public sealed record RemoteOpsQueueItemDeletePreview(
    string QueueName,
    string ItemId,
    string Reason,
    bool Found,
    bool CanDelete,
    string? DisabledReason,
    string PreviewHash,
    RemoteOpsQueueItemSummary? Item,
    RemoteOpsQueueCountResult Counts,
    string ConfirmationText);

public sealed record RemoteOpsQueueItemDeleteResult(
    bool Success,
    string QueueName,
    string ItemId,
    string Reason,
    string? PreviewHash,
    RemoteOpsQueueCountResult Counts);
