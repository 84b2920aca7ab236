/*
 * Captures the preflight outcome for a single pipeline stage as an immutable positional record:
 * its identity and status flags, optional contract summaries, and the requirements and diagnostics
 * gathered for it.
 */
using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Record equality compares the list members with their own Equals, so two reports holding equal
/// but separate ordinary lists compare unequal.
/// </summary>
public sealed record PipelinePreflightStageReport(
    string StageId,
    string Kind,
    string Label,
    string? ExtractorId,
    string? DestinationId,
    string Status,
    bool ContractBacked,
    bool PipelineReady,
    DestinationContractSummary? Destination,
    PipelineValidationGateSummary? ValidationGate,
    PipelineMapperSummary? Mapper,
    ExtractorContractEndpointSummary? InputEndpoint,
    ExtractorContractEndpointSummary? OutputEndpoint,
    PipelineExpectedMutation? ExpectedMutation,
    IReadOnlyList<PipelineRequirement> RequiredCapabilities,
    IReadOnlyList<PipelineRequirement> RequiredPolicyCategories,
    IReadOnlyList<PipelineSecretRequirement> RequiredSecrets,
    IReadOnlyList<PipelineDiagnostic> Diagnostics);
