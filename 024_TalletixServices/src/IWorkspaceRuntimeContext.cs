using Talletix.Data;

namespace Talletix.Services;

/// <summary>The open workspace and its active workflow, as runtime services see them.</summary>
public interface IWorkspaceRuntimeContext
{
    Workspace? CurrentWorkspace { get; }
    string? ActiveWorkflowName { get; }
}
