using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceDocumentCandidateService : IWorkspaceDocumentCandidateService, IWorkspaceDocumentCandidateReader
{
    /// <summary>
    /// Static and parameterless, so each call creates a fresh exception with the same message
    /// regardless of instance or input.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Error()=>new("Selected document candidate storage is unavailable.");
    /// <summary>
    /// The fault is attached to the returned ValueTask rather than thrown, so code that calls
    /// without awaiting sees no error until it awaits; the audit context is neither checked nor
    /// used.
    /// </summary>
    public ValueTask<WorkspaceDocumentCandidatePreview> PreviewDocumentAsync(WorkspaceAuthoringScope scope,
    WorkspacePreviewDocumentCandidateCommand command,OperationalAuditMutationContext audit,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentCandidatePreview>(Error());
    public ValueTask<WorkspaceDocumentCandidateDetail> FreezeDocumentAsync(WorkspaceAuthoringScope scope,
    WorkspaceFreezeDocumentCandidateCommand command,OperationalAuditMutationContext audit,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentCandidateDetail>(Error());
    public ValueTask<WorkspaceDocumentCandidatePreview> GetPreviewAsync(WorkspaceAuthoringScope scope,string previewId,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentCandidatePreview>(Error());
    public ValueTask<WorkspaceDocumentCandidateDetail> GetCandidateAsync(WorkspaceAuthoringScope scope,string candidateId,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentCandidateDetail>(Error());
    public ValueTask<WorkspacePage<WorkspaceDocumentCandidatePreviewSummary>> ListPreviewsAsync(WorkspaceAuthoringScope scope,string draftId,WorkspacePageRequest page,CancellationToken token=default)=>ValueTask.FromException<WorkspacePage<WorkspaceDocumentCandidatePreviewSummary>>(Error());
    public ValueTask<WorkspacePage<WorkspaceDocumentCandidateSummary>> ListCandidatesAsync(WorkspaceAuthoringScope scope,string draftId,WorkspacePageRequest page,CancellationToken token=default)=>ValueTask.FromException<WorkspacePage<WorkspaceDocumentCandidateSummary>>(Error());
}
