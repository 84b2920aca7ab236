using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceDependencyImpactService
    : IWorkspaceDependencyImpactService, IWorkspaceDependencyImpactReader
{
    /// <summary>
    /// The throw expression fires synchronously, so the exception reaches the caller at the call,
    /// before any ValueTask exists; the nullable audit context is never read.
    /// </summary>
    public ValueTask<WorkspaceDependencyAnalysisSummary> AnalyzeAsync(WorkspaceAuthoringScope scope,
    WorkspaceAnalyzeDependenciesCommand command, OperationalAuditMutationContext? audit,CancellationToken cancellationToken = default)
        => throw Unavailable();

    public ValueTask<WorkspaceDependencyAnalysisSummary> GetAnalysisAsync(WorkspaceAuthoringScope scope,
    string analysisId,CancellationToken cancellationToken = default) => throw Unavailable();

    public ValueTask<WorkspacePage<WorkspaceDependencyAnalysisSummary>> ListAnalysesAsync(WorkspaceAuthoringScope scope,
    string draftId,WorkspacePageRequest page,CancellationToken cancellationToken = default) => throw Unavailable();

    public ValueTask<WorkspacePage<WorkspaceExtractorDependencyImpact>> ListImpactsAsync(WorkspaceAuthoringScope scope,
    string analysisId,WorkspaceDependencyImpactPageRequest page,CancellationToken cancellationToken = default) => throw Unavailable();

    /// <summary>
    /// Builds a new exception on every call.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Unavailable()
        => new("Dependency analysis storage is not configured.");
}
