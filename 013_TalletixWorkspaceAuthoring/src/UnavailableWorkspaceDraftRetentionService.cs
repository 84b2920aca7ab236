namespace Talletix.Workspace.Authoring;
public sealed class UnavailableWorkspaceDraftRetentionService : IWorkspaceDraftRetentionService { readonly string reason;
 public UnavailableWorkspaceDraftRetentionService(string reason) { this.reason = reason; }
 public bool IsConfigured => false; public ValueTask<WorkspaceDraftRetentionPreview> PreviewAsync(WorkspaceAuthoringScope scope,
     WorkspaceDraftRetentionPolicy policy,DateTimeOffset now,CancellationToken cancellationToken = default)
     => throw new WorkspaceAuthoringUnavailableException(reason);
 /// <summary>
 /// The preview argument is not inspected, so any preview passed in is rejected in the same way.
 /// </summary>
 public ValueTask<WorkspaceDraftRetentionResult> ApplyAsync(WorkspaceAuthoringScope scope,WorkspaceDraftRetentionPolicy policy,
     WorkspaceDraftRetentionPreview preview,DateTimeOffset now,CancellationToken cancellationToken = default)
     => throw new WorkspaceAuthoringUnavailableException(reason);}
