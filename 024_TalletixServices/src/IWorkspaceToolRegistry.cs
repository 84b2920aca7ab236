/*
 * Defines a registry of workspace tools held in two sets: global tools and workflow tools. Callers
 * load configuration from a workspace or a workflow path, look tools up by name, resolve their
 * script paths, and unload the workflow set.
 */
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public interface IWorkspaceToolRegistry
{
    int ToolCount { get; }
    IReadOnlyList<WorkspaceToolDefinition> GlobalTools { get; }
    IReadOnlyList<WorkspaceToolDefinition> WorkflowToolDefinitions { get; }

    WorkspaceToolDefinition? GetTool(string name);
    string ResolveScriptPath(WorkspaceToolDefinition tool);
    void LoadConfig(Workspace workspace);
    void LoadGlobalConfig(Workspace workspace);
    void LoadWorkflowConfig(string workflowPath);
    void UnloadWorkflow();
}
