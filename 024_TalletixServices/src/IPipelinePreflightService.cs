/*
 * Declares reading, reloading and validating the workspace's pipeline manifest, looking up a
 * pipeline by id (the result may be null), and producing a preflight report for one id.
 * Validation's take defaults to 1000.
 */
namespace Talletix.Services;

using Talletix.Data;
// The preflight family is Semantics'; Data's copies are other versions.
using PipelineRecord = Talletix.Semantics.Pipelines.PipelineRecord;
using PipelinePreflightReport = Talletix.Semantics.Pipelines.PipelinePreflightReport;

public interface IPipelinePreflightService
{
    PipelineManifestReadResult ReadCurrentWorkspace();
    PipelineManifestReadResult ReloadCurrentWorkspace();
    PipelineRecord? GetPipeline(string id);
    PipelineManifestValidationResult ValidateCurrentWorkspace(int take = 1000);
    PipelinePreflightReport Preflight(string id);
}
