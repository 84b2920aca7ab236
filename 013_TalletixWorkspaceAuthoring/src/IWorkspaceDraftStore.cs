using System.IO;

namespace Talletix.Workspace.Authoring;

public sealed record WorkspaceDraftSummary;
public sealed record WorkspaceCreateDraftCommand;
public sealed record WorkspaceDraftFileSummary;

/// <summary>Reads drafts and their files at an exact draft version.</summary>
public interface IWorkspaceDraftReader
{
    ValueTask<WorkspacePage<WorkspaceDraftSummary>> ListDraftsAsync(WorkspaceAuthoringScope scope, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceDraftSummary> GetDraftAsync(WorkspaceAuthoringScope scope, string draftId, CancellationToken cancellationToken = default);
    ValueTask<WorkspacePage<WorkspaceDraftFileSummary>> ListFilesAsync(WorkspaceAuthoringScope scope, string draftId, string exactDraftVersion,
        string? parentPath, string? search, WorkspacePageRequest page, CancellationToken cancellationToken = default);
    ValueTask<WorkspaceDraftFileSummary> GetFileAsync(WorkspaceAuthoringScope scope, string draftId, string exactDraftVersion, string path, CancellationToken cancellationToken = default);
    ValueTask<Stream> OpenFileAsync(WorkspaceAuthoringScope scope, string draftId, string exactDraftVersion, string path, CancellationToken cancellationToken = default);
}

/// <summary>
/// Changes drafts. A mutation starts from an expected version (compare-and-swap) and is keyed by
/// an idempotency key plus request digest, so a retry replays instead of applying twice.
/// </summary>
public interface IWorkspaceDraftWriter
{
    ValueTask<WorkspaceDraftSummary> CreateDraftAsync(WorkspaceAuthoringScope scope, WorkspaceCreateDraftCommand command, CancellationToken cancellationToken = default);
    ValueTask<IWorkspaceDraftMutation> BeginMutationAsync(WorkspaceAuthoringScope scope, string draftId, string expectedDraftVersion,
        string idempotencyKey, string requestDigest, CancellationToken cancellationToken = default);
}

public interface IWorkspaceDraftStore : IWorkspaceDraftReader, IWorkspaceDraftWriter
{
    bool IsConfigured { get; }
}

/// <summary>
/// One open draft mutation: files written into it become visible together on commit; disposing it
/// uncommitted discards them.
/// </summary>
public interface IWorkspaceDraftMutation : IAsyncDisposable
{
    ValueTask WriteFileAsync(string path, string deployableKind, long length, string contentSha256, Stream content,
        CancellationToken cancellationToken = default, string role = "deployable");
    ValueTask<WorkspaceDraftMutationReceipt> CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>What one committed mutation changed: the draft moved from PreviousVersion to CurrentVersion.</summary>
public sealed record WorkspaceDraftMutationReceipt(string DraftId, string PreviousVersion, string CurrentVersion, long MutatedFileCount)
{
    public void Validate()
    {
        WorkspaceAuthoringContractText.RequireOpaqueId(DraftId);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(PreviousVersion);
        WorkspaceAuthoringContractText.RequireOpaqueVersion(CurrentVersion);
        if (PreviousVersion == CurrentVersion || MutatedFileCount is < 0 or > WorkspaceAuthoringLimits.MaximumMutationFiles)
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Mutation, "A draft mutation receipt is inconsistent.");
    }
}
