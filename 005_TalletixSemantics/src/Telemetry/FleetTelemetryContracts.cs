namespace Talletix.Semantics.Telemetry;

/// <summary>A node's batch of telemetry samples, each an opaque JSON object.</summary>
public sealed record FleetTelemetryBatch(string TenantId, string NodeId, string BatchId, DateTimeOffset CapturedAt, IReadOnlyList<string> SamplesJson);

public sealed record FleetTelemetryIngestResult(bool Accepted, bool Duplicate, int SampleCount);

public sealed record FleetTelemetryQuery(string TenantId, string? NodeId = null, int Take = 100, string? Cursor = null);

public sealed record FleetTelemetryRecord(string NodeId, string BatchId, DateTimeOffset CapturedAt, string SampleJson);

public sealed record FleetTelemetryPage(IReadOnlyList<FleetTelemetryRecord> Items, string? NextCursor);

public sealed record NodeExecutionPostureQuery(string TenantId, string NodeId);

public sealed record NodeExecutionPostureSnapshot(string TenantId, string NodeId, DateTimeOffset? ObservedAt, string? PostureJson);

public sealed record NodeExecutionPostureOutboxKey(string TenantId, string NodeId);

/// <summary>One posture report waiting in the node's outbox until the control plane accepts it.</summary>
public sealed record NodeExecutionPosturePublication(NodeExecutionPostureOutboxKey Key, string PublicationId, DateTimeOffset ObservedAt, string PostureJson);
