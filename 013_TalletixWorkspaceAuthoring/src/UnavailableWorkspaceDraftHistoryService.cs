namespace Talletix.Workspace.Authoring;
public sealed class UnavailableWorkspaceDraftHistoryService : IWorkspaceDraftHistoryService { readonly string reason;
 public UnavailableWorkspaceDraftHistoryService(string reason) { this.reason = reason; }
 public bool IsConfigured => false;
 /// <summary>
 /// Both methods throw at the call itself rather than returning a faulted ValueTask, and the reason
 /// is passed on without any check.
 /// </summary>
 public ValueTask<WorkspacePage<WorkspaceDraftFileVersionSummary>> ListFileHistoryAsync(WorkspaceAuthoringScope scope,
     string draftId,string path,WorkspacePageRequest page,CancellationToken cancellationToken = default)
    => throw new WorkspaceAuthoringUnavailableException(reason); public ValueTask<WorkspaceDraftMutationReceipt> RestoreFileVersionAsync(
    WorkspaceAuthoringScope scope,WorkspaceRestoreFileVersionCommand command,CancellationToken cancellationToken = default)
    => throw new WorkspaceAuthoringUnavailableException(reason);}
