/*
 * Declares the pipeline authoring operations (draft, diff, upsert and delete), each taking its own
 * request type and returning a matching result.
 */
namespace Talletix.Services;

using Talletix.Data;

public interface IPipelineAuthoringService
{
    PipelineAuthoringDraftResult Draft(PipelineAuthoringDraftRequest request);
    PipelineAuthoringDiffResult Diff(PipelineAuthoringDiffRequest request);
    PipelineAuthoringUpsertResult Upsert(PipelineAuthoringUpsertRequest request);
    PipelineAuthoringDeleteResult Delete(PipelineAuthoringDeleteRequest request);
}
