using System.Collections.Concurrent;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Asks the user before an MCP tool runs. A tool approved "for this session" runs without asking
/// until the session trust is cleared (each host start); with "McpToolApprovalEnabled" off every
/// call is approved.
/// </summary>
public sealed class McpToolApprovalService
{
    private readonly IMcpApprovalQueueService _queue;
    private readonly IAppSettingsRepository _appSettings;
    private readonly ConcurrentDictionary<string, byte> _sessionTrusted = new(StringComparer.OrdinalIgnoreCase);

    public McpToolApprovalService(IMcpApprovalQueueService queue, IAppSettingsRepository appSettings)
    {
        _queue = queue;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Raised when a call is about to wait for a prompt.
    /// </summary>
    public event Action? ApprovalRequestPresented;

    /// <summary>
    /// Raised with the tool name when session trust is granted, and with "" when it is cleared.
    /// </summary>
    public event Action<string>? SessionTrustChanged;

    public bool IsEnabled => _appSettings.Get("McpToolApprovalEnabled", true);

    public IReadOnlyCollection<string> GetSessionTrustedTools() => _sessionTrusted.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();

    public bool IsSessionTrusted(string toolName) => _sessionTrusted.ContainsKey(toolName);

    public void ClearSessionTrust()
    {
        if (_sessionTrusted.IsEmpty)
        {
            return;
        }

        _sessionTrusted.Clear();
        SessionTrustChanged?.Invoke(string.Empty);
    }

    /// <summary>
    /// Navigate and CreateTab to an explicitly whitelisted domain are approved without a prompt
    /// when "McpAutoApproveWhitelistedNavigation" is on.
    /// </summary>
    public async Task<bool> RequestApprovalAsync(
        string toolName,
        string argumentsJson,
        IDictionary<string, JsonElement>? arguments,
        DomainWhitelistService? whitelist,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled || IsSessionTrusted(toolName) || IsWhitelistedNavigation(toolName, arguments, whitelist))
        {
            return true;
        }

        ApprovalRequestPresented?.Invoke();
        var result = await _queue.ShowToolApprovalAsync(
            toolName,
            argumentsJson,
            _appSettings.Get("McpApprovalSound", true),
            () => IsSessionTrusted(toolName),
            cancellationToken);
        if (result.Approved && result.SessionTrust && _sessionTrusted.TryAdd(toolName, 0))
        {
            SessionTrustChanged?.Invoke(toolName);
        }

        return result.Approved;
    }

    private bool IsWhitelistedNavigation(string toolName, IDictionary<string, JsonElement>? arguments, DomainWhitelistService? whitelist) =>
        toolName is "Navigate" or "CreateTab" &&
        whitelist is not null &&
        _appSettings.Get("McpAutoApproveWhitelistedNavigation", false) &&
        arguments is not null &&
        arguments.TryGetValue("url", out var url) &&
        url.ValueKind == JsonValueKind.String &&
        whitelist.IsExplicitlyWhitelisted(url.GetString()!);
}
