/*
 * Times each MCP tool call and records it as an audit entry, passing the entry to the inherited
 * InsertAuditEntry. RecordToolCallAsync serializes the arguments, invokes the next handler, and
 * then builds the entry in a finally block. That way, failed calls are recorded before their
 * exception propagates. The serializers return raw JSON when IsFullCapture is set and a
 * Truncate-shortened string otherwise.
 */
using System.Diagnostics;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using ModelContextProtocol.Protocol;

namespace Talletix.Services;

/// <summary>
/// Operational audit for MCP tool calls.
/// Subclasses OperationalAuditService.
/// </summary>
public class McpAuditService : OperationalAuditService
{
    public McpAuditService(IMcpAuditRepository repository, IAppSettingsRepository appSettings)
        : base(repository, appSettings)
    {
    }

    // ── MCP tool call capture ────────────────────────────────

    /// <summary>
    /// Wraps an MCP tool call, measures duration, and records an audit entry.
    /// When auditing is disabled: delegates immediately without any overhead.
    /// Capture payload depends on current capture mode.
    /// </summary>
    public async Task<CallToolResult> RecordToolCallAsync(
        CallToolRequestParams callParams,
        Func<ValueTask<CallToolResult>> next,
        string? clientInfo = null,
        string? connectionId = null)
    {
        // With auditing off, nothing is serialized or timed.
        if (!IsEnabled) return await next();

        // Arguments are serialized before the handler runs, so they are captured even if it
        // throws.
        string paramsJson = SerializeArguments(callParams.Arguments);
        var sw = Stopwatch.StartNew();
        CallToolResult? result = null;
        Exception? captured = null;

        try
        {
            result = await next();
            return result;
        }
        catch (Exception ex)
        {
            captured = ex;
            // A bare throw keeps the original stack trace; the finally block still records the
            // exception's message.
            throw;
        }
        finally
        {
            sw.Stop();
            // An entry is an error if the call threw or its result set IsError; in the second case
            // the serialized content is also stored as ErrorMessage.
            InsertAuditEntry(new McpAuditEntry
            {
                Timestamp = DateTime.UtcNow,
                ToolName = callParams.Name ?? "unknown",
                Parameters = paramsJson,
                Result = result != null ? SerializeResult(result) : string.Empty,
                IsError = captured != null || result?.IsError == true,
                ErrorMessage = captured?.Message ?? (result?.IsError == true ? SerializeResult(result) : null),
                DurationMs = sw.ElapsedMilliseconds,
                SessionId = SessionId,
                ClientInfo = clientInfo,
                ConnectionId = connectionId,
                TaskId = ScriptTaskManager.GetLastMcpTaskId()
            });
        }
    }

    private string SerializeArguments(IDictionary<string, JsonElement>? arguments)
    {
        // Null and empty argument sets are both recorded as "{}".
        if (arguments is null || arguments.Count == 0) return "{}";
        try
        {
            string raw = JsonSerializer.Serialize(arguments);
            return IsFullCapture ? raw : Truncate(raw, 4000);
        }
        catch { return "{}"; }
    }

    private string SerializeResult(CallToolResult result)
    {
        if (result.Content is null || result.Content.Count == 0) return string.Empty;
        try
        {
            string raw = JsonSerializer.Serialize(result.Content);
            // Results get a 2000 limit versus 4000 for arguments, and a failure yields a marker
            // string rather than "{}".
            return IsFullCapture ? raw : Truncate(raw, 2000);
        }
        catch { return "[serialization error]"; }
    }
}
