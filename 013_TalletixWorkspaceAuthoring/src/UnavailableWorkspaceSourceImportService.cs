using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceSourceImportService : IWorkspaceSourceImportService
{
    public bool IsConfigured => false;

    /// <summary>
    /// Returns a completed false instead of throwing, so a caller that polls this method keeps
    /// running without an error.
    /// </summary>
    public ValueTask<bool> ProcessNextAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(false);

    public ValueTask<WorkspacePage<WorkspaceSourceImportSummary>> ListAsync(WorkspaceAuthoringScope scope,
        string draftId,WorkspacePageRequest page,CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceSourceImportSummary> GetAsync(WorkspaceAuthoringScope scope,string importId,
        CancellationToken cancellationToken = default)
        => throw Unavailable();

    /// <summary>
    /// The comparison page request is not examined, so paging values make no difference to the
    /// outcome.
    /// </summary>
    public ValueTask<WorkspacePage<WorkspaceSourceComparisonRow>> ListChangesAsync(WorkspaceAuthoringScope scope,
        string importId,WorkspaceSourceComparisonPageRequest page,CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceSourceFileComparison> ReadFileComparisonAsync(WorkspaceAuthoringScope scope,
        string importId,string path,CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceSourceImportSummary> PrepareAsync(WorkspaceAuthoringScope scope,
        WorkspacePrepareSourceImportCommand command,OperationalAuditMutationContext audit,CancellationToken cancellationToken = default)
        => throw Unavailable();

    /// <summary>
    /// Applying fails in the same way as preparing, with the audit context left unread.
    /// </summary>
    public ValueTask<WorkspaceSourceImportSummary> ApplyAsync(WorkspaceAuthoringScope scope,
        WorkspaceApplySourceImportCommand command,OperationalAuditMutationContext audit,CancellationToken cancellationToken = default)
        => throw Unavailable();

    /// <summary>
    /// Creates a new exception on each call.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Unavailable()
        => new("Managed Git source import is not configured.");
}
