/*
 * Holds the preflight result for one link from a source stage to a target stage as an immutable
 * positional record with value-based equality.
 */
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Pipelines;

public sealed record PipelinePreflightEdgeReport(
    string SourceStageId,
    string TargetStageId,
    string Compatibility,
    string Confidence,
    bool Compatible,
    bool Checked,
    IReadOnlyList<string> Reasons,
    ExtractorContractEndpointSummary? SourceEndpoint,
    ExtractorContractEndpointSummary? TargetEndpoint,
    IReadOnlyList<PipelineDiagnostic> Diagnostics);
