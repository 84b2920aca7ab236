using Talletix.Services;

namespace Talletix.Scripting;

public sealed record WorkerPoolStartedEvent(
    DateTimeOffset OccurredAt,
    string QueueName,
    string ScriptPath,
    int Concurrency) : OperationalEvent(OccurredAt);

public sealed record WorkerPoolStoppedEvent(DateTimeOffset OccurredAt, string QueueName) : OperationalEvent(OccurredAt);

/// <summary>Pause and resume apply to every pool at once, so they name no queue.</summary>
public sealed record WorkerPoolPausedEvent(DateTimeOffset OccurredAt) : OperationalEvent(OccurredAt);

public sealed record WorkerPoolResumedEvent(DateTimeOffset OccurredAt) : OperationalEvent(OccurredAt);

/// <summary>WorkerIndex is null for RunOne items, which belong to no pool loop.</summary>
public sealed record WorkerItemStartedEvent(
    DateTimeOffset OccurredAt,
    string QueueName,
    string QueueItemId,
    string TaskId,
    int? WorkerIndex) : OperationalEvent(OccurredAt);

public sealed record WorkerItemCompletedEvent(
    DateTimeOffset OccurredAt,
    string QueueName,
    string QueueItemId,
    string TaskId,
    int? WorkerIndex) : OperationalEvent(OccurredAt);

/// <summary>TaskId is null when the item was rejected before a script task was created.</summary>
public sealed record WorkerItemFailedEvent(
    DateTimeOffset OccurredAt,
    string QueueName,
    string QueueItemId,
    string? TaskId,
    int? WorkerIndex,
    ScriptTaskStatus Status,
    string? Error) : OperationalEvent(OccurredAt);
