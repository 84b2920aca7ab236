/*
 * Declares the pipeline execution surface: preview and start a run, poll its status, page through
 * results and fetch one, read the run's workflow lifecycle, preview, start and poll downstream
 * actions, and preview or execute control requests. Runs are addressed by run id and downstream
 * actions by action id, and GetResult may return null.
 */
namespace Talletix.Services;

using Talletix.Data;

public interface IExtractorPipelineExecutionService
{
    ExtractorPipelineExecutionPreview Preview(ExtractorPipelineExecutionPreviewRequest request);
    ExtractorPipelineExecutionStartResult Start(ExtractorPipelineExecutionStartRequest request);
    ExtractorPipelineExecutionStatusResult GetStatus(string runId);
    PipelineExecutionResultsPage ListResults(PipelineExecutionListResultsRequest request);
    PipelineExecutionResultDetail? GetResult(string resultId);
    PipelineWorkflowLifecycleSummary GetLifecycle(string runId);
    PipelineDownstreamPreview PreviewDownstream(PipelineDownstreamPreviewRequest request);
    PipelineDownstreamStartResult StartDownstream(PipelineDownstreamStartRequest request);
    PipelineDownstreamStatusResult GetDownstreamStatus(string actionId);
    PipelineExecutionControlPreview PreviewControl(PipelineExecutionControlPreviewRequest request);
    PipelineExecutionControlResult ExecuteControl(PipelineExecutionControlRequest request);
}
