using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Data;

/// <summary>
/// The <c>pipelines.json</c> document as written by authoring and read by the loader.
/// </summary>
public sealed record PipelineManifest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("pipelines")] IReadOnlyList<PipelineDefinition> Pipelines);

/// <summary>
/// One pipeline as stored in <c>pipelines.json</c>: an extractor stage feeding optional validator,
/// mapper and destination stages. Stage entries stay raw JSON so unknown stage fields survive a
/// rewrite.
/// </summary>
public sealed record PipelineDefinition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("workflowName")] string? WorkflowName,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags,
    [property: JsonPropertyName("bounds")] PipelineAuthoringBounds? Bounds,
    [property: JsonPropertyName("stages")] IReadOnlyList<JsonElement> Stages);

/// <summary>
/// Per-run limits an authored pipeline declares; null leaves the executor's default.
/// </summary>
public sealed record PipelineAuthoringBounds(
    [property: JsonPropertyName("maxExtractorItems")] int? MaxExtractorItems = null,
    [property: JsonPropertyName("maxEnqueueItems")] int? MaxEnqueueItems = null,
    [property: JsonPropertyName("maxFailureRecords")] int? MaxFailureRecords = null,
    [property: JsonPropertyName("maxReturnedItemSummaries")] int? MaxReturnedItemSummaries = null);

/// <summary>
/// A stage's declared input or output contract, with what the loader found on disk for it.
/// </summary>
public sealed record PipelineStageEndpoint(
    string Role,
    string? SchemaPath,
    string? Type,
    string? ItemType,
    string? CollectionType,
    IReadOnlyList<string> Aliases,
    bool PathIsSafe,
    bool Exists,
    bool HasInlineSchema);

public sealed record PipelineStageRecord(
    string Id,
    string Kind,
    string Label,
    string? ExtractorId,
    string? DestinationId,
    string? QueueName,
    string? CollectionName,
    string? IndexName,
    string? Target,
    string? SchemaPath,
    string? PayloadSchemaPath,
    string? ExpectedMutationKind,
    PipelineStageEndpoint? Input,
    PipelineStageEndpoint? Output,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<PipelineDiagnostic> Issues);

/// <summary>
/// A loaded pipeline. OriginKind tells an authored pipeline from a generated one; the generator,
/// template and source extractor ids are set only for generated ones.
/// </summary>
public sealed record PipelineRecord(
    string Id,
    string Label,
    string? Description,
    string? WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string SourcePath,
    string? ExtractorId,
    string OriginKind,
    string? GeneratorId,
    string? GeneratedFromExtractorId,
    string? TemplateId,
    IReadOnlyList<PipelineStageRecord> Stages);

/// <summary>
/// Whether a pipeline could run as declared: its stages, the edges between them, what it would
/// change and what it needs. Blockers keep PreflightReady false.
/// </summary>
public sealed record PipelinePreflightReport(
    string? WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    bool Found,
    string PipelineId,
    PipelineRecord? Pipeline,
    bool PreflightReady,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelinePreflightStageReport> Stages,
    IReadOnlyList<PipelinePreflightEdgeReport> Edges,
    IReadOnlyList<PipelineExpectedMutation> ExpectedMutations,
    IReadOnlyList<PipelineRequirement> RequiredCapabilities,
    IReadOnlyList<PipelineRequirement> RequiredPolicyCategories,
    IReadOnlyList<PipelineSecretRequirement> RequiredSecrets,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> NextActions);

/// <summary>
/// The preflight of a pipeline extended with what an execution would use: extractor health, mappers,
/// provenance fields to carry and how a failed run is recovered.
/// </summary>
public sealed record PipelineExecutionPlan(
    string PipelineId,
    DateTimeOffset GeneratedAt,
    bool ExecutionReady,
    string Status,
    PipelinePreflightReport Preflight,
    IReadOnlyList<PipelineExecutionPlanExtractorHealth> ExtractorHealth,
    IReadOnlyList<PipelineExecutionPlanMapper> Mappers,
    IReadOnlyList<PipelineExecutionPlanProvenanceRequirement> ProvenanceRequirements,
    PipelineExecutionPlanRecoveryModel Recovery,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings);
