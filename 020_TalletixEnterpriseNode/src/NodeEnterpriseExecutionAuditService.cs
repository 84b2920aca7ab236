/*
 * Writes intent and outcome audit rows for enterprise lease executions into the MCP audit
 * repository. Both public methods build small JSON payloads and route them through Insert, which
 * passes them through the redactor, stamps the node id from settings, and tags each row with this
 * instance's session id, the fixed action name and the effect list. Nothing here enforces calling
 * order; rows relate only through session id and workspace.
 */
using System;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Audit;
using Talletix.Semantics.Execution;
using Talletix.Node;
using Talletix.RemoteOps;

namespace Talletix.Enterprise.Node;

/// <summary>Node-authored privileged execution audit. Command text and evidence bytes are never serialized.</summary>
public sealed class NodeEnterpriseExecutionAuditService
{
    private const string Action = "enterprise.lease.extractor-certification.execute";
    /// <summary>
    /// Serialized once per process, so every row carries the same effects array.
    /// </summary>
    private static readonly string EffectsJson = JsonSerializer.Serialize(new[] { "workspace.open", "script.execute", "network.read", "operations.write", "artifact.upload" });
    private readonly IMcpAuditRepository _repository;
    private readonly NodeSettingsService _settings;
    /// <summary>
    /// Twelve hex characters of a dash-free GUID, fixed for the instance's lifetime, so all rows
    /// written by one service instance share a session id.
    /// </summary>
    private readonly string _sessionId = "enterprise-" + Guid.NewGuid().ToString("N")[..12];
    public NodeEnterpriseExecutionAuditService(IMcpAuditRepository repository, NodeSettingsService settings) { _repository = repository; _settings = settings; }
    public void RecordIntent(EnterpriseLeaseGrant lease)
    {
        // Only counts and presence flags are logged, never input contents; a null capability list
        // counts as 0.
        var p = JsonSerializer.Serialize(new { lease.ExecutionFamily, lease.AttemptNumber, capabilities = lease.RequiredCapabilities?.Count ?? 0, hasInput = lease.Input is not null, hasOutputBinding = lease.OutputBinding is not null });
        Insert(lease, "intent", p, "{\"state\":\"intent-recorded\"}", false, null, 0);
    }
    public void RecordOutcome(EnterpriseLeaseGrant lease, bool succeeded, int itemCount, long durationMs)
    {
        var r = JsonSerializer.Serialize(new { status = succeeded ? "succeeded" : "failed", itemCount });
        // A failed outcome sets IsError, but no error code is passed, so ErrorMessage stays null.
        Insert(lease, "outcome", "{\"contract\":\"extractor-quick-certification-v1\"}", r, !succeeded, null, durationMs);
    }
    private void Insert(EnterpriseLeaseGrant lease, string kind, string parameters, string result, bool isError, string? errorCode, long durationMs)
    {
        // Settings are loaded on every insert, so a changed node id appears in later rows; a
        // negative duration such as -5 is stored as 0.
        var identity = _settings.Load().NodeId; var entry = new McpAuditEntry
        {
            Timestamp = DateTime.UtcNow, ToolName = "EnterpriseNode:lease.execute",
            Parameters = RemoteOpsAuditRedactor.RedactJson(parameters, 4_000), Result = RemoteOpsAuditRedactor.RedactJson(result, 2_000),
            IsError = isError, IsDenied = false, ErrorMessage = errorCode is null ? null : RemoteOpsAuditRedactor.Truncate(errorCode, 1_000),
            DurationMs = Math.Max(0, durationMs), SessionId = _sessionId, Source = "enterpriseNode", RemoteOpsMethod = Action,
            RemoteOpsDomain = "enterprise-execution", RemoteOpsKind = kind, RemoteOpsRisk = "high", RemoteOpsEffectsJson = EffectsJson,
            HostMode = "node", NodeId = identity, WorkspaceName = lease.WorkspaceId
        }; _repository.Insert(entry);
    }
}
