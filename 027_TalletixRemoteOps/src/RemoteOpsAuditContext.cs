namespace Talletix.RemoteOps;

/// <summary>
/// Method descriptor and node/workspace identity stored beside a Remote Ops audit entry.
/// </summary>
public sealed record RemoteOpsAuditContext(
    string Source,
    string Method,
    string Domain,
    string Kind,
    string Risk,
    IReadOnlyList<string> Effects,
    string HostMode,
    string? NodeId,
    string? NodeName,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName);
