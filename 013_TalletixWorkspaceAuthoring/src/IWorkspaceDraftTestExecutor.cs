namespace Talletix.Workspace.Authoring;

/// <summary>Runs one checked draft snapshot and reports its outcome; never reads mutable draft state.</summary>
public interface IWorkspaceDraftTestExecutor
{
    Task<WorkspaceDraftTestExecution> ExecuteAsync(WorkspaceDraftTestSnapshot snapshot, CancellationToken token = default);
}
