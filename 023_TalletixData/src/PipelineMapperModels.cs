using System.Text.Json;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Result returned by active Mapper read helpers.
/// </summary>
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

/// <summary>
/// Result returned by active Mapper validation helpers.
/// </summary>
public sealed record PipelineMapperValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int MapperCount,
    int PipelineReadyCount,
    PipelineMapperDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineMapperDiagnostic> Issues);

/// <summary>
/// Controlled preview request for transforming one bounded JSON object sample through an active mapper stage.
/// </summary>
public sealed record PipelineMapperSampleTransformRequest(
    string MapperId,
    string PipelineId,
    string StageId,
    JsonElement Sample,
    int? MaxItems = null,
    int? MaxDiagnostics = null,
    bool IncludeOutputSample = true);
