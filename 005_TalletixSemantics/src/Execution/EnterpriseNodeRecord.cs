namespace Talletix.Semantics.Execution;

/// <summary>The control plane's record of a node after a heartbeat: its admission state ("online" admits leases) and protocol version.</summary>
public sealed record EnterpriseNodeRecord(string TenantId, string NodeId, string State, int ProtocolVersion, DateTimeOffset LastHeartbeatAt);
