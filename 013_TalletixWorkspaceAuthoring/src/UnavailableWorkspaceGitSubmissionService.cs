using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceGitSubmissionService : IWorkspaceGitSubmissionService
{
    public bool IsConfigured => false;

    /// <summary>
    /// The only member that does not fail: it returns an already-completed false, so a caller
    /// looping on it gets no exception and never sees true.
    /// </summary>
    public ValueTask<bool> ProcessNextAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(false);

    public ValueTask<WorkspacePage<WorkspaceGitSubmissionSummary>> ListAsync(WorkspaceAuthoringScope scope,
        string draftId,WorkspacePageRequest page,CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceGitSubmissionSummary> GetAsync(WorkspaceAuthoringScope scope,string submissionId,
        CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspacePage<WorkspaceGitSubmissionChange>> ListChangesAsync(
        WorkspaceAuthoringScope scope,string submissionId,WorkspacePageRequest page,
        CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceGitSubmissionFileComparison> ReadFileComparisonAsync(WorkspaceAuthoringScope scope,
        string submissionId,string path,CancellationToken cancellationToken = default)
        => throw Unavailable();

    /// <summary>
    /// Prepare and submit both throw before touching their arguments, so the audit context goes
    /// unused.
    /// </summary>
    public ValueTask<WorkspaceGitSubmissionSummary> PrepareAsync(WorkspaceAuthoringScope scope,
        WorkspacePrepareGitSubmissionCommand command,OperationalAuditMutationContext audit,
        CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceGitSubmissionSummary> SubmitAsync(WorkspaceAuthoringScope scope,
        WorkspaceSubmitGitSubmissionCommand command,OperationalAuditMutationContext audit,
        CancellationToken cancellationToken = default)
        => throw Unavailable();

    /// <summary>
    /// A new exception instance is built on every call.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Unavailable()
        => new("Managed Git submission is not configured.");
}
