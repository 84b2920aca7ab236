/*
 * Declares reading and validating the current workspace's pipeline mappers, and transforming a
 * sample. A mapper can be fetched three ways: by its own id, by pipeline and stage ids, or from
 * pipeline and stage records already loaded. Validation's take defaults to 1000.
 */
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

using Talletix.Data;

public interface IPipelineMapperService
{
    PipelineMapperReadResult ReadCurrentWorkspace(PipelineMapperReadOptions? options = null);
    PipelineMapperValidationResult ValidateCurrentWorkspace(int take = 1000, PipelineMapperReadOptions? options = null);
    PipelineMapperSummary GetMapper(string id, PipelineMapperReadOptions? options = null);
    PipelineMapperSummary GetMapper(string pipelineId, string stageId, PipelineMapperReadOptions? options = null);
    PipelineMapperSummary GetMapper(PipelineRecord pipeline, PipelineStageRecord stage, PipelineMapperReadOptions? options = null);
    PipelineMapperSampleTransformResult TransformSample(PipelineMapperSampleTransformRequest request, PipelineMapperSampleTransformOptions? options = null);
}
