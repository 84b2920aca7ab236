/*
 * Declares a single operation building an execution plan from a request.
 */
namespace Talletix.Services;

using Talletix.Data;

public interface IPipelineExecutionPlanService
{
    PipelineExecutionPlan CreatePlan(PipelineExecutionPlanRequest request);
}
