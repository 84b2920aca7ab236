/*
 * Declares a recovery flow: get a plan (the request is optional), preview a request, then execute
 * one.
 */
namespace Talletix.Services;

public interface IWorkflowRecoveryActionService
{
    WorkflowRecoveryPlan GetPlan(WorkflowRecoveryPlanRequest? request = null);
    WorkflowRecoveryPreview Preview(WorkflowRecoveryPreviewRequest request);
    WorkflowRecoveryExecutionResult Execute(WorkflowRecoveryExecuteRequest request);
}
