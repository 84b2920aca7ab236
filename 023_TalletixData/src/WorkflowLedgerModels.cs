/*
 * Records for the workflow ledger: WorkflowRun, WorkflowItem, WorkflowEvent and WorkflowArtifact
 * hold stored rows, and the remaining records carry the arguments of ledger operations. All
 * properties are init-only, so a changed row is a new copy made with a with-expression.
 * MetadataJson fields hold JSON as plain text.
 */
namespace Talletix.Data;

/// <summary>
/// One execution of a workflow. Status is running until FinishRun, FailRun or CancelRun sets
/// completed, failed or cancelled together with FinishedAt.
/// </summary>
public sealed record WorkflowRun
{
    public string Id { get; init; } = "";
    public string WorkflowName { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Source { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public string? LastError { get; init; }
    public string? MetadataJson { get; init; }
}

/// <summary>
/// One unit of work, unique per workflow name and item key, moving through stages and states.
/// </summary>
public sealed record WorkflowItem
{
    public string Id { get; init; } = "";
    public string WorkflowName { get; init; } = "";
    public string ItemKey { get; init; } = "";
    public string? ItemType { get; init; }
    public string? RunId { get; init; }
    public string Stage { get; init; } = "";
    public string State { get; init; } = "";
    /// <summary>
    /// AttemptCount is a plain int that defaults to 0, while MaxAttempts is nullable, so an item
    /// can be stored without a value for it.
    /// </summary>
    public int Priority { get; init; }
    public int AttemptCount { get; init; }
    public int? MaxAttempts { get; init; }
    public DateTime? NextRetryAt { get; init; }
    public string? LeaseOwner { get; init; }
    public DateTime? LeaseExpiresAt { get; init; }
    public string? LastError { get; init; }
    public string? LastErrorType { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string? MetadataJson { get; init; }
}

/// <summary>
/// Both RunId and ItemId are nullable, so an event can be tied to a run, an item, both or neither.
/// </summary>
public sealed record WorkflowEvent
{
    public string Id { get; init; } = "";
    public string? RunId { get; init; }
    public string? ItemId { get; init; }
    public string EventType { get; init; } = "";
    public string? Stage { get; init; }
    public string? State { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public string? IdempotencyKey { get; init; }
    public DateTime CreatedAt { get; init; }
    public string? MetadataJson { get; init; }
}

/// <summary>
/// A reference to something an item produced; kind and ref identify it per item.
/// </summary>
public sealed record WorkflowArtifact
{
    /// <summary>
    /// ArtifactKind and ArtifactRef are non-null and default to empty strings, while EventId is
    /// optional, so an artifact can exist without pointing at an event.
    /// </summary>
    public string Id { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string? EventId { get; init; }
    public string ArtifactKind { get; init; } = "";
    public string ArtifactRef { get; init; } = "";
    public string? Role { get; init; }
    public DateTime CreatedAt { get; init; }
    public string? MetadataJson { get; init; }
}

public sealed record WorkflowRunOptions
{
    public string? Source { get; init; }
    public string? MetadataJson { get; init; }
}

public sealed record WorkflowItemUpsert
{
    /// <summary>
    /// Every field is nullable, including WorkflowName and ItemKey, which together identify a
    /// stored item; Priority is the exception and defaults to 0.
    /// </summary>
    public string? WorkflowName { get; init; }
    public string? ItemKey { get; init; }
    public string? ItemType { get; init; }
    public string? RunId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public int Priority { get; init; }
    public int? MaxAttempts { get; init; }
    public DateTime? NextRetryAt { get; init; }
    public string? MetadataJson { get; init; }
}

/// <summary>
/// A blank Stage keeps the item's stage; only Priority falls back to the stored value, every
/// other field left null is cleared.
/// </summary>
public sealed record WorkflowStateUpdate
{
    public string? Stage { get; init; }
    public string? State { get; init; }
    /// <summary>
    /// Unlike the upsert's Priority, this one is nullable, which is what lets it keep the stored
    /// value: with a stored priority of 3, a null Priority stays 3, while a stored LastError left
    /// null here is cleared.
    /// </summary>
    public int? Priority { get; init; }
    public DateTime? NextRetryAt { get; init; }
    public string? LeaseOwner { get; init; }
    public DateTime? LeaseExpiresAt { get; init; }
    public string? LastError { get; init; }
    public string? LastErrorType { get; init; }
    public string? MetadataJson { get; init; }
}

public sealed record WorkflowEventAppend
{
    /// <summary>
    /// EventType is nullable here, although WorkflowEvent.EventType is a non-null string.
    /// </summary>
    public string? EventType { get; init; }
    public string? RunId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public string? IdempotencyKey { get; init; }
    public string? MetadataJson { get; init; }
}

public sealed record WorkflowArtifactAttach
{
    public string? ArtifactKind { get; init; }
    public string? ArtifactRef { get; init; }
    public string? Role { get; init; }
    public string? EventId { get; init; }
    public string? MetadataJson { get; init; }
}

public sealed record WorkflowClaimOptions
{
    public string? LeaseOwner { get; init; }
    /// <summary>
    /// The defaults ask for one item leased for five minutes; NowUtc is nullable, so a caller can
    /// supply the clock.
    /// </summary>
    public TimeSpan LeaseDuration { get; init; } = TimeSpan.FromMinutes(5);
    public DateTime? NowUtc { get; init; }
    public int Take { get; init; } = 1;
}

public sealed record WorkflowFailureOptions
{
    public string? Error { get; init; }
    public string? ErrorType { get; init; }
    public string? LeaseOwner { get; init; }
    public DateTime? NextRetryAt { get; init; }
    public string? MetadataJson { get; init; }
}
