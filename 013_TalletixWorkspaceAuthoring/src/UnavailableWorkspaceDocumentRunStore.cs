using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceAuthoring;

namespace Talletix.Workspace.Authoring;

public sealed class UnavailableWorkspaceDocumentRunStore : IWorkspaceDocumentRunStore
{
    /// <summary>
    /// A new exception is made for every call.
    /// </summary>
    static WorkspaceAuthoringUnavailableException Error()=>new("Retained document qualification is unavailable.");
    public ValueTask<WorkspaceDocumentRun> GetAsync(WorkspaceAuthoringScope scope,string runId,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentRun>(Error());
    public ValueTask<WorkspacePage<WorkspaceDocumentRunSummary>> ListAsync(WorkspaceAuthoringScope scope,string draftId,WorkspacePageRequest page,CancellationToken token=default)=>ValueTask.FromException<WorkspacePage<WorkspaceDocumentRunSummary>>(Error());
    public ValueTask<WorkspaceDocumentRunReservation> GetReservationAsync(WorkspaceAuthoringScope scope,string runId,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentRunReservation>(Error());
    public ValueTask<WorkspaceDocumentRun> ReserveAsync(WorkspaceAuthoringScope scope,WorkspacePrepareDocumentRunCommand command,
    WorkspaceDocumentRunReservation reservation,OperationalAuditMutationContext audit,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentRun>(Error());
    /// <summary>
    /// The confirmation hash is not compared with anything; the call faults whatever value is
    /// given.
    /// </summary>
    public ValueTask<WorkspaceDocumentRunReservation> ConfirmAsync(WorkspaceAuthoringScope scope,string runId,string confirmationHash,OperationalAuditMutationContext audit,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentRunReservation>(Error());
    public ValueTask<WorkspaceDocumentWorkObservation> ReadWorkAsync(WorkspaceAuthoringScope scope,WorkspaceDocumentRunItem item,CancellationToken token=default)=>ValueTask.FromException<WorkspaceDocumentWorkObservation>(Error());
    /// <summary>
    /// RecordAsync returns a non-generic ValueTask, so it uses the non-generic FromException
    /// overload; awaiting it rethrows the same exception type as the other members.
    /// </summary>
    public ValueTask RecordAsync(WorkspaceAuthoringScope scope,string runId,WorkspaceDocumentRunItem item,WorkspaceDocumentExecutionEvidence evidence,OperationalAuditMutationContext audit,CancellationToken token=default)=>ValueTask.FromException(Error());
}
