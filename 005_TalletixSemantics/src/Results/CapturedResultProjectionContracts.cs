namespace Talletix.Semantics.Results;

/// <summary>The stored facts of one captured result, as the result store holds them.</summary>
public sealed record CapturedResultProjectionInput(
    string ResultId,
    string? IdempotencyKey,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Status,
    string SourceKind,
    string? TaskId,
    string? ToolName,
    string? ScriptPath,
    string? QueueName,
    string? QueueItemKey,
    string? WorkflowName,
    string? RunId,
    string? LedgerItemId,
    string? Stage,
    string? State,
    int? Attempt,
    string? PayloadJson,
    bool PayloadTooLarge,
    long? PayloadBytes,
    string? PayloadRef,
    string? ErrorJson,
    string? SourceMetadataJson);

/// <summary>The bounded display view of a captured result; ContentState is one of CapturedResultContentStates.</summary>
public sealed record CapturedResultProjection(string ResultId, string Status, string ContentState, long? PayloadBytes);

/// <summary>Either a projection or the rejection code saying why the facts could not be projected.</summary>
public sealed record CapturedResultProjectionOutcome(CapturedResultProjection? Projection, string? RejectionCode)
{
    public bool IsAccepted => Projection is not null;
}
