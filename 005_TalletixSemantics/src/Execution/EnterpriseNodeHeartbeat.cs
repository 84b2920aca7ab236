namespace Talletix.Semantics.Execution;

/// <summary>
/// A node's periodic report to the control plane: who it is and what runtime it runs, the
/// execution families and capabilities it offers with its API and browser slot counts, when it
/// observed this, the protocol version it speaks, which lease pool it draws from, and whether it
/// is accepting work and gates slots by capability.
/// </summary>
public sealed record EnterpriseNodeHeartbeat(
    string TenantId,
    string NodeId,
    string RuntimeIdentity,
    string NodeKind,
    IReadOnlyList<string> ExecutionFamilies,
    IReadOnlyList<string> Capabilities,
    int ApiSlots,
    int BrowserSlots,
    DateTimeOffset ObservedAt,
    int ProtocolVersion,
    string LeasePool,
    bool Accepting,
    bool CapabilityGated);
