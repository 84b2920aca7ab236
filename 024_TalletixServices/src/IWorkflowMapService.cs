/*
 * Declares a single query returning the current workflow map state.
 */
#nullable enable

using Talletix.Semantics.Processes;

namespace Talletix.Services;

public interface IWorkflowMapService
{
    WorkflowMapState GetState();
}
