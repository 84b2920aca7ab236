using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// The <c>pipelines.json</c> document as written by authoring and read by the loader.
/// </summary>
public sealed record PipelineManifest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("pipelines")] IReadOnlyList<PipelineDefinition> Pipelines);

/// <summary>
/// Per-run limits an authored pipeline declares; null leaves the executor's default.
/// </summary>
public sealed record PipelineAuthoringBounds(
    [property: JsonPropertyName("maxExtractorItems")] int? MaxExtractorItems = null,
    [property: JsonPropertyName("maxEnqueueItems")] int? MaxEnqueueItems = null,
    [property: JsonPropertyName("maxFailureRecords")] int? MaxFailureRecords = null,
    [property: JsonPropertyName("maxReturnedItemSummaries")] int? MaxReturnedItemSummaries = null);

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
