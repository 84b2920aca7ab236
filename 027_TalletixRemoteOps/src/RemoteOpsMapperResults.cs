/*
 * Defines immutable result records that pair the same workspace and manifest fields with mapper
 * data: a paged inventory listing, a single-item lookup and a validation report.
 */
using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.RemoteOps;

/// <summary>
/// Carries the paging values Skip, Take and HasMore alongside TotalCount and FilteredCount for the
/// Items list.
/// </summary>
public sealed record RemoteOpsMapperInventoryResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore,
    int PipelineReadyCount,
    PipelineMapperDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineMapperSummary> Items);

/// <summary>
/// Id and Item are nullable, so a result with Found false can carry neither.
/// </summary>
public sealed record RemoteOpsMapperDetailResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    bool Found,
    string? Id,
    PipelineMapperSummary? Item,
    PipelineMapperDiagnosticsSummary Diagnostics);

/// <summary>
/// Issues lists individual diagnostics next to the Diagnostics summary.
/// </summary>
public sealed record RemoteOpsMapperValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int MapperCount,
    int PipelineReadyCount,
    PipelineMapperDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineMapperDiagnostic> Issues);
