namespace Talletix.Workspace.Authoring.Http;

/// <summary>Renders one selected source in a dedicated browser and returns its bounded outline.</summary>
public interface IWorkspaceSourceBrowserInspector
{
    ValueTask<WorkspaceSourceEvidence> InspectAsync(WorkspaceSourceInspectionSelection selection, CancellationToken token = default);
}
