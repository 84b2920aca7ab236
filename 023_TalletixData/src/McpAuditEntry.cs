/*
 * Records one tool call for auditing: the tool, its parameters and result, and whether it failed,
 * was denied or hit a blocked domain. It also keeps when the call ran, how long it took, and the
 * session, connection, node and workspace it came from.
 */
namespace Talletix.Data;

public class McpAuditEntry
{
    /// <summary>
    /// Id defaults to a new hyphenated GUID, and the required strings start empty rather than null.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ToolName { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public bool IsError { get; set; }
    public bool IsDenied { get; set; }
    public bool IsDomainBlocked { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Timestamp has no default, so it stays DateTime.MinValue unless the caller sets it.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public long DurationMs { get; set; }
    public string? ClientInfo { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string? ConnectionId { get; set; }
    public string? TaskId { get; set; }
    public string? RemoteOpsMethod { get; set; }
    public string? RemoteOpsDomain { get; set; }
    public string? RemoteOpsKind { get; set; }
    public string? RemoteOpsRisk { get; set; }
    public string? RemoteOpsEffectsJson { get; set; }
    public string? HostMode { get; set; }
    public string? NodeId { get; set; }
    public string? NodeName { get; set; }
    public string? WorkspaceName { get; set; }
    public string? WorkspacePath { get; set; }
    public string? ActiveWorkflowName { get; set; }
}
