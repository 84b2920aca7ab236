/*
 * Writes audit records for remote tool calls, denied calls, domain blocks and RemoteOps RPC calls
 * to an audit repository, and raises an event for each record stored. Every public Record method
 * first checks the enabled setting read live from app settings, then builds an entry and hands it
 * to InsertAuditEntry. Parameter and result text is cut to a length limit unless full capture is
 * on. A short random session id is created at construction and replaced by ResetSession.
 */
using Talletix.Data;
using Talletix.RemoteOps;
using System.Text.Json;

namespace Talletix.Services;

public class OperationalAuditService : IRemoteOpsAuditService, Talletix.IBrowserDomainAudit
{
    private readonly IMcpAuditRepository _repository;
    private readonly IAppSettingsRepository _appSettings;

    public OperationalAuditService(IMcpAuditRepository repository, IAppSettingsRepository appSettings)
    {
        _repository = repository;
        _appSettings = appSettings;
        // ServerStartTime is not set here, so it keeps DateTime's default value until ResetSession
        // runs.
        SessionId = GenerateSessionId();
    }

    public string SessionId { get; private set; }
    public System.DateTime ServerStartTime { get; private set; }
    /// <summary>
    /// Settings are read on each access, so a change takes effect on the next recorded call without
    /// rebuilding the service.
    /// </summary>
    public bool IsEnabled => _appSettings.Get("McpAuditEnabled", true);
    public bool IsFullCapture => _appSettings.Get("McpAuditFullCapture", false);
    public event System.Action<McpAuditEntry>? ToolCallRecorded;

    public void ResetSession()
    {
        SessionId = GenerateSessionId();
        ServerStartTime = System.DateTime.UtcNow;
    }

    public int PruneOldEntries()
    {
        // Zero or a negative value turns pruning off and returns 0; for 30, entries older than 30
        // days before now (UTC) are deleted and the repository's count is returned.
        var days = _appSettings.Get("McpAuditRetentionDays", 0);
        if (days <= 0) return 0;
        var cutoff = System.DateTime.UtcNow.AddDays(-days);
        return _repository.DeleteOlderThan(cutoff);
    }

    public void RecordDeniedCall(string toolName, string? parameters, string sessionId, string? clientInfo = null, string? connectionId = null)
    {
        if (!IsEnabled) return;
        InsertAuditEntry(new McpAuditEntry { Timestamp = System.DateTime.UtcNow, ToolName = toolName, Parameters = TruncateParam(parameters), Result = string.Empty, IsError = true, IsDenied = true, ErrorMessage = "Denied by user", DurationMs = 0, SessionId = sessionId, ClientInfo = clientInfo, ConnectionId = connectionId });
    }

    public void RecordDomainBlock(string toolName, string url, string domain, string sessionId, string? clientInfo = null, string? connectionId = null)
    {
        if (!IsEnabled) return;
        InsertAuditEntry(new McpAuditEntry { Timestamp = System.DateTime.UtcNow, ToolName = toolName, Parameters = TruncateParam(url), Result = string.Empty, IsError = true, IsDomainBlocked = true, ErrorMessage = $"Domain '{domain}' blocked by whitelist policy", DurationMs = 0, SessionId = sessionId, ClientInfo = clientInfo, ConnectionId = connectionId });
    }

    /// <summary>
    /// Callers using the browser interface get the same record, with client info and connection id
    /// left null.
    /// </summary>
    void Talletix.IBrowserDomainAudit.RecordDomainBlock(string source, string url, string domain, string sessionId)
        => RecordDomainBlock(source, url, domain, sessionId);

    public void RecordRemoteOpsRpcCall(string method, string? parameters, string? result, bool isError, string? errorMessage, long durationMs, string sessionId, string? clientInfo = null, string? connectionId = null, string? taskId = null, bool isDenied = false, RemoteOpsAuditContext? auditContext = null)
    {
        if (!IsEnabled) return;
        // A RemoteOps call is stored only when both the general audit setting and this RemoteOps
        // setting are true.
        if (!_appSettings.Get("RemoteOpsAuditEnabled", true)) return;
        // The redactor gets a length limit of 64,000 under full capture, otherwise 4,000 for
        // parameters and 2,000 for the result.
        var safeParams = RemoteOpsAuditRedactor.RedactJson(parameters, IsFullCapture ? 64_000 : 4_000);
        var safeResult = RemoteOpsAuditRedactor.RedactJson(result, IsFullCapture ? 64_000 : 2_000);
        InsertAuditEntry(new McpAuditEntry
        {
            Timestamp = System.DateTime.UtcNow,
            ToolName = $"RemoteOps:{method}",
            Parameters = safeParams,
            Result = safeResult,
            IsError = isError,
            IsDenied = isDenied,
            ErrorMessage = errorMessage,
            DurationMs = durationMs,
            SessionId = sessionId,
            ClientInfo = clientInfo,
            ConnectionId = connectionId,
            TaskId = taskId,
            Source = auditContext?.Source ?? "remoteOps",
            RemoteOpsMethod = auditContext?.Method ?? method,
            RemoteOpsDomain = auditContext?.Domain,
            RemoteOpsKind = auditContext?.Kind,
            RemoteOpsRisk = auditContext?.Risk,
            RemoteOpsEffectsJson = auditContext is null ? null : JsonSerializer.Serialize(auditContext.Effects),
            HostMode = auditContext?.HostMode,
            NodeId = auditContext?.NodeId,
            NodeName = auditContext?.NodeName,
            WorkspaceName = auditContext?.WorkspaceName,
            WorkspacePath = auditContext?.WorkspacePath,
            ActiveWorkflowName = auditContext?.ActiveWorkflowName
        });
    }

    protected void InsertAuditEntry(McpAuditEntry entry)
    {
        // Any exception from the insert or from an event handler is discarded, so recording never
        // fails the caller; if the insert throws, the event is not raised.
        try { _repository.Insert(entry); ToolCallRecorded?.Invoke(entry); } catch { }
    }

    protected string? TruncateParam(string? value) => IsFullCapture ? value : Truncate(value, 4000);
    /// <summary>
    /// Null and strings within the limit pass unchanged; a 4,005-character string with limit 4,000
    /// becomes its first 4,000 characters plus "...", 4,003 in all.
    /// </summary>
    protected static string? Truncate(string? value, int maxLength) => value is null || value.Length <= maxLength ? value : value[..maxLength] + "...";
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, of which the first 8 are kept.
    /// </summary>
    private static string GenerateSessionId() => System.Guid.NewGuid().ToString("N")[..8];
}
