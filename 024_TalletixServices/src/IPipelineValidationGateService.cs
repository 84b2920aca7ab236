/*
 * Declares reading and validating the current workspace's pipeline validation gates, and checking
 * a sample against a gate. A gate can be fetched by its own id, by pipeline and stage ids, or from
 * pipeline and stage records, matching the mapper service's lookup overloads. Validation's take
 * defaults to 1000.
 */
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

using Talletix.Data;

public interface IPipelineValidationGateService
{
    PipelineValidationGateReadResult ReadCurrentWorkspace(PipelineValidationGateReadOptions? options = null);
    PipelineValidationGateValidationResult ValidateCurrentWorkspace(int take = 1000, PipelineValidationGateReadOptions? options = null);
    PipelineValidationGateSummary GetGate(string id, PipelineValidationGateReadOptions? options = null);
    PipelineValidationGateSummary GetGate(string pipelineId, string stageId, PipelineValidationGateReadOptions? options = null);
    PipelineValidationGateSummary GetGate(PipelineRecord pipeline, PipelineStageRecord stage, PipelineValidationGateReadOptions? options = null);
    PipelineValidationSampleCheckResult CheckSample(PipelineValidationSampleCheckRequest request, PipelineValidationSampleCheckOptions? options = null);
}
