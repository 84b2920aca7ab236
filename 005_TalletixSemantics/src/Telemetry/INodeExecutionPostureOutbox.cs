namespace Talletix.Semantics.Telemetry;

public static class NodeExecutionPostureOutboxLimits
{
    /// <summary>
    /// An outbox lists at most 16 publication records per key.
    /// </summary>
    public const int MaximumRecords = 16;
}

/// <summary>
/// Optional verified durable continuation captured for one exact current row. A stale/replaced
/// queried row has no publication and Pending retries cannot create one. Partial failure is explicit.
/// </summary>
public interface INodeExecutionPostureOutbox
{
    Task<IReadOnlyList<NodeExecutionPosturePublication>> ListAsync(
        NodeExecutionPostureOutboxKey key,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saving for a row that has been replaced must not create a publication.
    /// </summary>
    Task SaveAsync(NodeExecutionPosturePublication publication, CancellationToken cancellationToken = default);

    Task DeleteAsync(NodeExecutionPosturePublication publication, CancellationToken cancellationToken = default);
}
