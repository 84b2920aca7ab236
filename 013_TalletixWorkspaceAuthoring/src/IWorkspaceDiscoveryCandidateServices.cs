/*
 * Declares read and write contracts for discovery candidates inside a workspace authoring scope. A
 * shared reader contract holds the get and list calls. Two contracts extend it with preview and
 * freeze writes. One of them takes an operational audit mutation context with each write, and the
 * other offers the same writes without that parameter.
 */
using System.Threading;
using System.Threading.Tasks;
using Talletix.Semantics.Audit;

namespace Talletix.Workspace.Authoring;

public interface IWorkspaceDiscoveryCandidateReader
{
    ValueTask<WorkspaceDiscoveryCandidatePreview> GetDiscoveryPreviewAsync(WorkspaceAuthoringScope scope, string previewId, CancellationToken token = default);
    /// <summary>
    /// Preview summaries are keyed by draft id and returned one page at a time, as the page request
    /// asks.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceDiscoveryCandidatePreviewSummary>> ListDiscoveryPreviewsAsync(WorkspaceAuthoringScope scope, string draftId, WorkspacePageRequest page, CancellationToken token = default);
    /// <summary>
    /// Stages are listed per preview id, not per draft.
    /// </summary>
    ValueTask<WorkspacePage<WorkspaceDiscoveryCandidateStage>> ListDiscoveryStagesAsync(WorkspaceAuthoringScope scope, string previewId, WorkspacePageRequest page, CancellationToken token = default);
    ValueTask<WorkspaceDiscoveryCandidateDetail> GetDiscoveryCandidateAsync(WorkspaceAuthoringScope scope, string candidateId, CancellationToken token = default);
}

/// <summary>
/// Each preview or freeze call here must carry an audit context.
/// </summary>
public interface IWorkspaceDiscoveryCandidateService : IWorkspaceDiscoveryCandidateReader
{
    ValueTask<WorkspaceDiscoveryCandidatePreview> PreviewDiscoveryAsync(WorkspaceAuthoringScope scope, WorkspacePreviewDiscoveryCandidateCommand command, OperationalAuditMutationContext audit, CancellationToken token = default);
    /// <summary>
    /// Freezing returns the same detail type that GetDiscoveryCandidateAsync reads back.
    /// </summary>
    ValueTask<WorkspaceDiscoveryCandidateDetail> FreezeDiscoveryAsync(WorkspaceAuthoringScope scope, WorkspaceFreezeDiscoveryCandidateCommand command, OperationalAuditMutationContext audit, CancellationToken token = default);
}

/// <summary>
/// Mirrors the service writes, minus the audit parameter.
/// </summary>
public interface IWorkspaceDiscoveryCandidateClient : IWorkspaceDiscoveryCandidateReader
{
    ValueTask<WorkspaceDiscoveryCandidatePreview> PreviewDiscoveryAsync(WorkspaceAuthoringScope scope, WorkspacePreviewDiscoveryCandidateCommand command, CancellationToken token = default);
    ValueTask<WorkspaceDiscoveryCandidateDetail> FreezeDiscoveryAsync(WorkspaceAuthoringScope scope, WorkspaceFreezeDiscoveryCandidateCommand command, CancellationToken token = default);
}
