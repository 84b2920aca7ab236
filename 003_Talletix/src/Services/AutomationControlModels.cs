namespace Talletix.Services;

/// <summary>
/// What the automation host currently shows: the open workspace, the active tab and which
/// host-level operations are wired.
/// </summary>
public sealed record AutomationControlStatus(
    bool HasWorkspace,
    string? WorkspaceName,
    string? WorkspacePath,
    string? WorkflowName,
    string? ActiveTabId,
    int TabCount,
    bool CanOpenWorkspace,
    bool CanShutdown);

/// <summary>
/// One browser tab as automation callers see it; Origin is the lowercased tab origin.
/// </summary>
public sealed record AutomationTabSnapshot(
    string Id,
    string Name,
    string? Url,
    string? Title,
    bool Active,
    bool Ready,
    string Origin);

/// <summary>
/// Outcome of an automation operation; Error is set when Success is false.
/// </summary>
public record AutomationOperationResult(bool Success, string? Error = null);

/// <summary>
/// Outcome that also carries a value, which may be present even when the operation failed.
/// </summary>
public sealed record AutomationOperationResult<T>(bool Success, T? Value, string? Error = null)
    : AutomationOperationResult(Success, Error);
