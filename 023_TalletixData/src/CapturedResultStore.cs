/*
 * Defines two immutable, init-only records for a store of captured results. One describes a result
 * to insert or update, and the other holds filters and paging for reading results back. Neither
 * type checks its values.
 */
namespace Talletix.Data;

public sealed record CapturedResultUpsert
{
    public string? ResultId { get; init; }
    public string? IdempotencyKey { get; init; }
    /// <summary>
    /// Both timestamps are nullable and have no default here, so a caller may leave either unset.
    /// </summary>
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }

    public string? Status { get; init; }
    public string? SourceKind { get; init; }

    public string? TaskId { get; init; }
    public string? ToolName { get; init; }
    public string? ScriptPath { get; init; }
    public string? QueueName { get; init; }
    public string? QueueItemKey { get; init; }
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? LedgerItemId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }
    public int? Attempt { get; init; }

    public string? PayloadJson { get; init; }
    /// <summary>
    /// These two are not nullable, so an unset value reads as false or 0 and cannot be told apart
    /// from an explicit one.
    /// </summary>
    public bool PayloadTooLarge { get; init; }
    public int PayloadBytes { get; init; }
    public string? PayloadRef { get; init; }

    public string? ErrorJson { get; init; }
    public string? SourceMetadataJson { get; init; }
}

public sealed record CapturedResultQuery
{
    public string? SourceKind { get; init; }
    public string? Status { get; init; }

    public string? TaskId { get; init; }
    public string? ToolName { get; init; }
    public string? ScriptPath { get; init; }
    public string? QueueName { get; init; }
    public string? QueueItemKey { get; init; }
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? LedgerItemId { get; init; }
    public string? Stage { get; init; }
    public string? State { get; init; }

    /// <summary>
    /// Each time bound is optional and independent, so a range may be open on either side.
    /// </summary>
    public DateTime? CreatedAfter { get; init; }
    public DateTime? CreatedBefore { get; init; }
    public DateTime? UpdatedAfter { get; init; }
    public DateTime? UpdatedBefore { get; init; }

    /// <summary>
    /// Skip defaults to 0 and Take to 100. Nothing here rejects negative or zero values.
    /// </summary>
    public int Skip { get; init; } = 0;
    public int Take { get; init; } = 100;
}
