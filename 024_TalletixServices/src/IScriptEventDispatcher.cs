/*
 * Declares trigger loading (global from a workspace, workflow from a path), per-tier and total
 * counts, unloading per tier or entirely, and dom-mutation lookup optionally filtered by URL.
 */
namespace Talletix.Services;

using Talletix.Data;
using Talletix.Scripting;

public interface IScriptEventDispatcher
{
    int TriggerCount { get; }
    IReadOnlyList<EventTrigger> GlobalTriggers { get; }
    IReadOnlyList<EventTrigger> WorkflowTriggers { get; }

    void LoadGlobalConfig(Workspace workspace);
    void LoadWorkflowConfig(string workflowPath);
    void UnloadWorkflow();
    void UnloadAll();
    IReadOnlyList<EventTrigger> GetDomMutationTriggers(string? url = null);
}
