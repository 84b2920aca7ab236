/*
 * Stands in for the candidate export lifecycle when it is not set up: IsConfigured reports false,
 * and each of the three operations returns a faulted task carrying the reason given at
 * construction.
 */
namespace Talletix.Workspace.Authoring;
public sealed class UnavailableWorkspaceCandidateExportLifecycleService : IWorkspaceCandidateExportLifecycleService { readonly string reason;
 public UnavailableWorkspaceCandidateExportLifecycleService(string reason) { this.reason = reason; }
 /// <summary>
 /// FromException returns an already-faulted ValueTask, so the exception surfaces when the caller
 /// awaits the result rather than at the call itself.
 /// </summary>
 public bool IsConfigured => false; public ValueTask<WorkspaceReleaseCandidateSummary> StartAsync(WorkspaceAuthoringScope scope,string candidateId,string idempotencyKey,DateTimeOffset now,CancellationToken cancellationToken=default) => ValueTask.FromException<WorkspaceReleaseCandidateSummary>(Unavailable());
 public ValueTask<WorkspaceReleaseCandidateSummary> AuthorizeReadAsync(WorkspaceAuthoringScope scope,string candidateId,string idempotencyKey,CancellationToken cancellationToken=default) => ValueTask.FromException<WorkspaceReleaseCandidateSummary>(Unavailable());
 public ValueTask<WorkspaceReleaseCandidateSummary> CompleteAsync(WorkspaceAuthoringScope scope,string candidateId,string idempotencyKey,bool succeeded,DateTimeOffset now,CancellationToken cancellationToken=default) => ValueTask.FromException<WorkspaceReleaseCandidateSummary>(Unavailable());
 WorkspaceAuthoringUnavailableException Unavailable()=>new(reason);
}
