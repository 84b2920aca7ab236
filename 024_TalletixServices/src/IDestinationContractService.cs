/*
 * Declares reading and validating the current workspace's destination contracts, fetching one
 * contract by id, and checking compatibility between two extractor contract endpoint summaries.
 * Validation's take defaults to 1000, and read options may be null.
 */
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

using Talletix.Data;

public interface IDestinationContractService
{
    DestinationContractReadResult ReadCurrentWorkspace(DestinationContractReadOptions? options = null);
    DestinationContractValidationResult ValidateCurrentWorkspace(int take = 1000, DestinationContractReadOptions? options = null);
    DestinationContractSummary GetContract(string id, DestinationContractReadOptions? options = null);
    ExtractorPipelineCompatibilityResult CheckCompatibility(ExtractorContractEndpointSummary source, ExtractorContractEndpointSummary target);
}
