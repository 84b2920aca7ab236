/*
 * Declares the audit sink for remote-ops RPC calls: callers report each call's method, parameters,
 * result or error, duration and session, and an event carries McpAuditEntry values.
 */
using Talletix.Data;

namespace Talletix.RemoteOps;

public interface IRemoteOpsAuditService
{
    string SessionId { get; }
    event Action<McpAuditEntry>? ToolCallRecorded;
    void RecordRemoteOpsRpcCall(
        string method,
        string? parameters,
        string? result,
        bool isError,
        string? errorMessage,
        long durationMs,
        string sessionId,
        string? clientInfo = null,
        string? connectionId = null,
        string? taskId = null,
        bool isDenied = false,
        RemoteOpsAuditContext? auditContext = null);
}
