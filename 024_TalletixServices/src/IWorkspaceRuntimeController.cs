/*
 * Exposes the possibly null current workspace, async open-by-path and close, and events raised
 * with the open result or on close.
 */
namespace Talletix.Services;

using Talletix.Data;

public interface IWorkspaceRuntimeController
{
    Workspace? CurrentWorkspace { get; }

    event Action<WorkspaceOpenResult>? WorkspaceOpened;
    event Action? WorkspaceClosed;

    Task<WorkspaceOpenResult> OpenWorkspaceAsync(string path, CancellationToken cancellationToken = default);
    Task CloseWorkspaceAsync(CancellationToken cancellationToken = default);
}
