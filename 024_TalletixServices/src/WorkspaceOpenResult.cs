using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Workspace is set only on success; Error explains a failed open.
/// </summary>
public sealed record WorkspaceOpenResult(
    bool Success,
    Workspace? Workspace,
    string? Error = null);
