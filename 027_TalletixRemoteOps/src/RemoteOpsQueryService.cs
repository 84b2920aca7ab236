/*
 * Immutable records shaped as a paged pipeline inventory reply: the result holds workspace and
 * manifest details, counts, paging values and diagnostics, and nests items, which nest their
 * stages.
 */
using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.RemoteOps;

/// <summary>
/// TotalCount and FilteredCount are separate fields alongside Skip, Take and HasMore, and nothing
/// here keeps them consistent with Items.
/// </summary>
public sealed record RemoteOpsPipelineInventoryResult(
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
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<RemoteOpsPipelineInventoryItem> Items,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics);

/// <summary>
/// StageCount is stored separately and is not derived from Stages here.
/// </summary>
public sealed record RemoteOpsPipelineInventoryItem(
    string Id,
    string Label,
    string WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string SourcePath,
    string OriginKind,
    string TemplateId,
    string GeneratorId,
    string GeneratedFromExtractorId,
    int StageCount,
    IReadOnlyList<RemoteOpsPipelineStageInventoryItem> Stages);

public sealed record RemoteOpsPipelineStageInventoryItem(
    string Id,
    string Kind,
    string ExtractorId,
    string MapperId,
    string DestinationId,
    string SchemaPath);
