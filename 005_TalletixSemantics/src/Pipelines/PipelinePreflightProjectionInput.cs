using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Explicit input contract for the future read-only Pipeline Builder Preflight projection.
/// </summary>
/// <remarks>
/// This type captures the already-loaded manifest and discovery facts that a later pure projector needs.
/// It does not describe how those facts were obtained, does not perform loading, and does not imply execution readiness.
/// </remarks>
public sealed record PipelinePreflightProjectionInput(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    string PipelineId,
    PipelineRecord Pipeline,
    IReadOnlyList<PipelineDiagnostic> ManifestDiagnostics,
    IReadOnlyDictionary<string, ExtractorContractSummary> ExtractorContractsById,
    IReadOnlyDictionary<string, DestinationContractSummary> DestinationContractsById,
    IReadOnlyDictionary<string, PipelineValidationGateSummary> ValidationGatesByStageId,
    IReadOnlyDictionary<string, PipelineMapperSummary> MappersByStageId);
