using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceDraftStore : IWorkspaceDraftStore, IWorkspaceDraftReader, IWorkspaceDraftWriter
{
    public UnavailableWorkspaceDraftStore(string reason)
    {
        // Null, empty or whitespace-only reasons are rejected here, so an instance never exists
        // without a usable reason.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("An unavailable reason is required.", nameof(reason));

        UnavailableReason = reason;
    }

    public bool IsConfigured => false;

    /// <summary>
    /// Set once in the constructor and read by Failure for each exception it builds.
    /// </summary>
    public string UnavailableReason { get; }

    public ValueTask<WorkspacePage<WorkspaceDraftSummary>> ListDraftsAsync(
        WorkspaceAuthoringScope scope,
        WorkspacePageRequest page,
        CancellationToken cancellationToken = default)
        => throw Failure();

    public ValueTask<WorkspaceDraftSummary> CreateDraftAsync(
        WorkspaceAuthoringScope scope,
        WorkspaceCreateDraftCommand command,
        CancellationToken cancellationToken = default)
        => throw Failure();

    public ValueTask<WorkspaceDraftSummary> GetDraftAsync(
        WorkspaceAuthoringScope scope,
        string draftId,
        CancellationToken cancellationToken = default)
        => throw Failure();

    public ValueTask<WorkspacePage<WorkspaceDraftFileSummary>> ListFilesAsync(
        WorkspaceAuthoringScope scope,
        string draftId,
        string exactDraftVersion,
        string? parentPath,
        string? search,
        WorkspacePageRequest page,
        CancellationToken cancellationToken = default)
        => throw Failure();

    public ValueTask<WorkspaceDraftFileSummary> GetFileAsync(
        WorkspaceAuthoringScope scope,
        string draftId,
        string exactDraftVersion,
        string path,
        CancellationToken cancellationToken = default)
        => throw Failure();

    public ValueTask<Stream> OpenFileAsync(
        WorkspaceAuthoringScope scope,
        string draftId,
        string exactDraftVersion,
        string path,
        CancellationToken cancellationToken = default)
        => throw Failure();

    /// <summary>
    /// Fails before any mutation object exists, so none is handed out, whatever version,
    /// idempotency key or digest is given.
    /// </summary>
    public ValueTask<IWorkspaceDraftMutation> BeginMutationAsync(
        WorkspaceAuthoringScope scope,
        string draftId,
        string expectedDraftVersion,
        string idempotencyKey,
        string requestDigest,
        CancellationToken cancellationToken = default)
        => throw Failure();

    /// <summary>
    /// Creates a fresh exception each time it is called.
    /// </summary>
    WorkspaceAuthoringUnavailableException Failure()
        => new(UnavailableReason ?? "Workspace draft storage is unavailable.");
}
