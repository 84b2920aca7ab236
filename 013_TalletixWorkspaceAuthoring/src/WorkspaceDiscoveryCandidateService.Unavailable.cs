/*
 * Implements both the discovery candidate service and reader interfaces with operations that do no
 * work and only throw WorkspaceAuthoringUnavailableException, saying that discovery candidate
 * preparation is not configured. No state is kept, and the order of calls does not matter.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceDiscoveryCandidateService
    : IWorkspaceDiscoveryCandidateService, IWorkspaceDiscoveryCandidateReader
{
    /// <summary>
    /// A new exception with no inner exception is built on each call.
    /// </summary>
    private static WorkspaceAuthoringUnavailableException Missing() => new(
        "Discovery candidate preparation is not configured.", null);

    /// <summary>
    /// Because the body is an expression-bodied throw, the exception is raised as soon as the
    /// method is called rather than when the returned ValueTask is awaited. The same holds for
    /// every other operation below.
    /// </summary>
    public ValueTask<WorkspaceDiscoveryCandidatePreview> PreviewDiscoveryAsync(
        WorkspaceAuthoringScope scope,
        WorkspacePreviewDiscoveryCandidateCommand command,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => throw Missing();
    public ValueTask<WorkspaceDiscoveryCandidateDetail> FreezeDiscoveryAsync(
        WorkspaceAuthoringScope scope,
        WorkspaceFreezeDiscoveryCandidateCommand command,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => throw Missing();
    public ValueTask<WorkspaceDiscoveryCandidatePreview>
        GetDiscoveryPreviewAsync(WorkspaceAuthoringScope scope,
        string previewId, CancellationToken token = default) => throw Missing();
    public ValueTask<WorkspacePage<WorkspaceDiscoveryCandidatePreviewSummary>>
        ListDiscoveryPreviewsAsync(WorkspaceAuthoringScope scope, string draftId,
        WorkspacePageRequest page, CancellationToken token = default)
        => throw Missing();
    public ValueTask<WorkspacePage<WorkspaceDiscoveryCandidateStage>>
        ListDiscoveryStagesAsync(WorkspaceAuthoringScope scope, string previewId,
        WorkspacePageRequest page, CancellationToken token = default)
        => throw Missing();
    public ValueTask<WorkspaceDiscoveryCandidateDetail>
        GetDiscoveryCandidateAsync(WorkspaceAuthoringScope scope,
        string candidateId, CancellationToken token = default) => throw Missing();
}
