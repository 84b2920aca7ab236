/*
 * Declares reading and validating the current workspace's extractor contracts, fetching one
 * contract by id, and checking compatibility between a source and a target endpoint summary.
 * Validation's take defaults to 1000, and read options may be null.
 */
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

using Talletix.Data;

public interface IExtractorContractService
{
    ExtractorContractReadResult ReadCurrentWorkspace(ExtractorContractReadOptions? options = null);
    ExtractorContractValidationResult ValidateCurrentWorkspace(int take = 1000, ExtractorContractReadOptions? options = null);
    ExtractorContractSummary GetContract(string id, ExtractorContractReadOptions? options = null);
    ExtractorPipelineCompatibilityResult CheckCompatibility(ExtractorContractEndpointSummary source, ExtractorContractEndpointSummary target);
}
