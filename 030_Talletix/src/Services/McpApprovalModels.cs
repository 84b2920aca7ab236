namespace Talletix.Services;

public enum McpApprovalRequestKind
{
    Tool,
    Domain
}

/// <summary>
/// One queued approval as the UI shows it; Position is 1-based and only the first can be active.
/// </summary>
public sealed record McpApprovalRequestSnapshot(
    Guid Id,
    McpApprovalRequestKind Kind,
    string ToolName,
    string? Url,
    string? Domain,
    string? ParametersJson,
    DateTimeOffset CreatedAt,
    int Position,
    int TotalCount,
    bool IsActive);

/// <summary>
/// WasManual is false when the request was approved without showing a prompt.
/// </summary>
public sealed record ToolApprovalResult(bool Approved, bool SessionTrust, bool WasManual);

/// <summary>
/// One queue for tool and domain prompts, shown one at a time.
/// </summary>
public interface IMcpApprovalQueueService
{
    event EventHandler? PendingApprovalsChanged;
    int PendingCount { get; }
    IReadOnlyList<McpApprovalRequestSnapshot> GetPendingRequests();

    /// <summary>
    /// shouldSkipPrompt is checked when the request reaches the front of the queue; true approves it
    /// without a prompt.
    /// </summary>
    Task<ToolApprovalResult> ShowToolApprovalAsync(string toolName, string parametersJson, bool playSound, Func<bool>? shouldSkipPrompt = null, CancellationToken cancellationToken = default);
    Task<DomainApprovalResult> ShowDomainApprovalAsync(string toolName, string url, string domain, bool playSound, CancellationToken cancellationToken = default);
    bool ResolveToolApproval(Guid requestId, bool approved, bool sessionTrust);
    bool ResolveDomainApproval(Guid requestId, DomainApprovalResult result);
}
