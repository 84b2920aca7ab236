using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceQualificationService
    : IWorkspaceQualificationService, IWorkspaceQualificationReader
{
    /// <summary>
    /// The audit context is nullable here and is never read, so null and non-null inputs fail the
    /// same way.
    /// </summary>
    public ValueTask<WorkspaceQualificationRun> RunStaticAsync(WorkspaceAuthoringScope scope,
        WorkspaceRunStaticQualificationCommand command,OperationalAuditMutationContext? audit,
        CancellationToken token = default) => throw Unavailable();

    public ValueTask<WorkspacePage<WorkspaceQualificationRunSummary>> ListRunsAsync(
        WorkspaceAuthoringScope scope,string draftId,WorkspacePageRequest page,
        CancellationToken token = default) => throw Unavailable();

    public ValueTask<WorkspaceQualificationRun> GetRunAsync(
        WorkspaceAuthoringScope scope,string runId,CancellationToken token = default)
        => throw Unavailable();

    public ValueTask<WorkspaceStaticEvidenceComparison> GetStaticEvidenceAsync(
        WorkspaceAuthoringScope scope,string analysisId,string extractorId,
        CancellationToken token = default) => throw Unavailable();

    /// <summary>
    /// Builds a fresh exception on each call.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Unavailable()
        => new("Workspace qualification storage is not configured.");
}
