using System.IO;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>One file moving into or out of a workspace, declared by exact length and SHA-256.</summary>
public sealed record WorkspaceInterchangeFile(string Path, string DeployableKind, long Length, string ContentSha256)
{
    public const long MaximumLength = 32 * 1024 * 1024;

    public void Validate()
    {
        try
        {
            WorkspaceRevisionPortablePath.RequireCanonical(Path);
            WorkspaceRevisionDeployableKindCatalog.RequireAllowed(DeployableKind);
            WorkspaceRevisionHash.RequireSha256(ContentSha256);
        }
        catch (WorkspaceRevisionContractException exception)
        {
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.Interchange, "An interchange file is invalid.", exception);
        }
        if (Length is < 0 or > MaximumLength)
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.FileLength, "An interchange file length is out of range.");
    }
}

/// <summary>Files offered for import; each is opened on its own after it was enumerated.</summary>
public interface IWorkspaceImportSource : IAsyncDisposable
{
    IAsyncEnumerable<WorkspaceInterchangeFile> EnumerateFilesAsync(CancellationToken cancellationToken = default);
    ValueTask<Stream> OpenFileAsync(WorkspaceInterchangeFile file, CancellationToken cancellationToken = default);
}

/// <summary>Receives exported files; nothing is visible at the destination before CommitAsync.</summary>
public interface IWorkspaceExportSink : IAsyncDisposable
{
    ValueTask WriteFileAsync(WorkspaceInterchangeFile file, Stream content, CancellationToken cancellationToken = default);
    ValueTask CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>Writes a whole import source into one draft as a single mutation of the expected totals.</summary>
public interface IWorkspaceDraftImportTarget
{
    ValueTask<WorkspaceDraftMutationReceipt> ApplyAsync(WorkspaceAuthoringScope scope, string draftId, string expectedDraftVersion,
        string idempotencyKey, string requestDigest, long expectedFileCount, long expectedBytes, IWorkspaceImportSource source,
        CancellationToken cancellationToken = default);
}
