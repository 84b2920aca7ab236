/*
 * Exposes the possibly null active workflow name, an async switch, and an event carrying each
 * switch result.
 */
namespace Talletix.Services;

public interface IWorkflowRuntimeController
{
    string? ActiveWorkflowName { get; }

    event Action<WorkflowSwitchResult>? WorkflowSwitched;

    Task<WorkflowSwitchResult> SwitchWorkflowAsync(string workflowName, CancellationToken cancellationToken = default);
}
