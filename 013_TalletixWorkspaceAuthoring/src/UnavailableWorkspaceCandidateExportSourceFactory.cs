using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceCandidateExportSourceFactory
    : IWorkspaceCandidateExportSourceFactory
{
    private readonly string reason;

    public UnavailableWorkspaceCandidateExportSourceFactory(string reason)
    {
        this.reason = reason;
    }

    public bool IsConfigured => false;

    public ValueTask<IWorkspaceCandidateExportSource> OpenAsync(
        WorkspaceAuthoringScope scope,
        string candidateId,
        CancellationToken cancellationToken = default)
    {
        // Thrown directly, so the call fails before any ValueTask is returned.
        throw new WorkspaceAuthoringUnavailableException(reason);
    }
}
