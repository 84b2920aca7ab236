using Talletix.Semantics.Audit;

namespace Talletix.Semantics.Telemetry;

/// <summary>
/// Protected node observation and latest-row read model. Implementations store metadata-only
/// observations and must make node_id/event-number replays idempotent without regressing the
/// single current posture row for that node and execution class. The in-memory implementation
/// is explicitly test/development-only and reports itself as non-durable.
/// </summary>
public interface IFleetTelemetryRepository
{
    bool IsConfigured { get; }
    string UnavailableReason { get; }

    /// <summary>
    /// True only for implementations that persist idempotent history and its matching outcome row
    /// in the same transaction. Historical repositories may leave this false and are handed rejected
    /// audit accounting only after their own rejection state has committed.
    /// </summary>
    bool SupportsTransactionalIngestOutcomeAudit { get; }

    /// <summary>
    /// Replaying the same node id and event number must not produce duplicates, and must not move
    /// the current posture row backwards.
    /// </summary>
    Task<FleetTelemetryIngestResult> IngestAsync(
        FleetTelemetryBatch batch,
        OperationalAuditMutationContext auditContext,
        CancellationToken cancellationToken = default);

    Task<FleetTelemetryPage> ListAsync(FleetTelemetryQuery query, CancellationToken cancellationToken = default);

    Task<NodeExecutionPostureSnapshot> GetLatestExecutionPostureAsync(
        NodeExecutionPostureQuery query,
        CancellationToken cancellationToken = default);
}
