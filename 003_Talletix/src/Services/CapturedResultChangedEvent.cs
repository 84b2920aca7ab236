using System;

namespace Talletix.Services;

/// <summary>
/// Runtime-authored change for one bounded captured-result lane item.
/// </summary>
public sealed record CapturedResultChangedEvent(
    DateTimeOffset OccurredAt,
    string ResultId,
    string ChangeKind,
    string Status,
    string SourceKind,
    string? TaskId,
    string? QueueName,
    string? QueueItemKey,
    string? WorkflowName,
    string? RunId,
    string? LedgerItemId,
    bool PayloadTooLarge,
    int PayloadBytes) : OperationalEvent(OccurredAt);
