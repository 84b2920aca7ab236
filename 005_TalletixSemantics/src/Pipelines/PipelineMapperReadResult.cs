namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Display-safe result returned by pipeline mapper reading.
/// </summary>
/// <param name="WorkspaceName">
/// Resolved workspace display name.
/// </param>
/// <param name="WorkspacePath">
/// Absolute filesystem-readable workspace path.
/// </param>
/// <param name="WorkspaceOpen">
/// Whether the caller marked the workspace as open.
/// </param>
/// <param name="ManifestExists">
/// Whether a mapper values file exists.
/// </param>
/// <param name="ManifestPath">
/// Absolute mapper values file path.
/// </param>
/// <param name="GeneratedAt">
/// UTC timestamp when this result was generated.
/// </param>
/// <param name="MapperCount">
/// Number of mapper summaries.
/// </param>
/// <param name="PipelineReadyCount">
/// Number of mapper summaries marked pipeline ready.
/// </param>
/// <param name="Mappers">
/// Mapper summaries.
/// </param>
/// <param name="Diagnostics">
/// Aggregated mapper diagnostics.
/// </param>
public sealed record PipelineMapperReadResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int MapperCount,
    int PipelineReadyCount,
    IReadOnlyList<PipelineMapperSummary> Mappers,
    PipelineMapperDiagnosticsSummary Diagnostics);
