/*
 * Turns a recorded audit entry into an operational telemetry envelope when the entry belongs to
 * Remote Ops, and returns null otherwise. TryCreateEnvelope tests the entry with IsRemoteOpsAudit.
 * It then calls CreateCustomEnvelope with a fixed event type, category and source, a severity
 * taken from the entry's flags, and a data dictionary. In that dictionary, method and effects
 * follow the same fallback and parsing rules as the audit handler.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

internal static class RemoteOpsAuditTelemetry
{
    public static OperationalTelemetryEnvelope? TryCreateEnvelope(IOperationalTelemetryService telemetry, McpAuditEntry entry)
    {
        if (!IsRemoteOpsAudit(entry))
        {
            return null;
        }

        // SpecifyKind relabels the stored timestamp as UTC without shifting it, so a value saved
        // as local time keeps its clock reading. Any error, denial or domain block raises severity
        // to warning.
        return telemetry.CreateCustomEnvelope(
            new DateTimeOffset(DateTime.SpecifyKind(entry.Timestamp, DateTimeKind.Utc)),
            eventType: "audit.recorded",
            category: "audit",
            severity: entry.IsError || entry.IsDenied || entry.IsDomainBlocked ? "warning" : "info",
            source: "remoteOps",
            message: entry.ErrorMessage ?? entry.ToolName,
            data: new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["toolName"] = entry.ToolName,
                ["method"] = entry.RemoteOpsMethod ?? GetRemoteOpsMethod(entry.ToolName),
                ["domain"] = entry.RemoteOpsDomain,
                ["kind"] = entry.RemoteOpsKind,
                ["risk"] = entry.RemoteOpsRisk,
                ["effects"] = ParseAuditEffects(entry.RemoteOpsEffectsJson),
                ["isError"] = entry.IsError,
                ["isDenied"] = entry.IsDenied,
                ["isDomainBlocked"] = entry.IsDomainBlocked,
                ["taskId"] = entry.TaskId,
                ["connectionId"] = entry.ConnectionId,
            },
            context: new OperationalTelemetryContext(
                WorkspaceName: entry.WorkspaceName,
                WorkspacePath: entry.WorkspacePath,
                ActiveWorkflowName: entry.ActiveWorkflowName,
                TaskId: entry.TaskId,
                ToolName: entry.ToolName));
    }

    /// <summary>
    /// Broader than the handler's source check: the source match ignores case, and an entry also
    /// qualifies through a stored method or a RemoteOps: tool name prefix.
    /// </summary>
    private static bool IsRemoteOpsAudit(McpAuditEntry entry) =>
        string.Equals(entry.Source, "remoteOps", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(entry.RemoteOpsMethod)
        || entry.ToolName.StartsWith("RemoteOps:", StringComparison.Ordinal);

    private static string GetRemoteOpsMethod(string toolName)
        => toolName.StartsWith("RemoteOps:", StringComparison.Ordinal)
            ? toolName["RemoteOps:".Length..]
            : toolName;

    /// <summary>
    /// Malformed or null JSON gives an empty effects list, so envelope creation does not fail on a
    /// bad stored value.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> ParseAuditEffects(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
