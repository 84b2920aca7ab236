/*
 * Declares reading operations state with optional options, and starting one operation by id.
 */
namespace Talletix.Services;

public interface IWorkflowOperationsService
{
    WorkflowOperationsState GetState(WorkflowOperationsStateOptions? options = null);
    WorkflowOperationStartResult StartOperation(string operationId);
}
