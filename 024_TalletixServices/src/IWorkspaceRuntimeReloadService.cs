namespace Talletix.Services;

/// <summary>
/// Reloads workspace-bound services.
/// </summary>
public interface IWorkspaceRuntimeReloadService
{
    /// <summary>
    /// Takes a request and returns a result value, leaving the outcome for the caller to inspect
    /// rather than signalling it only through the return type.
    /// </summary>
    WorkspaceRuntimeReloadResult Reload(WorkspaceRuntimeReloadRequest request);
}
