using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Pipelines;

/// <summary>One pipeline as pipelines.json declares it; members the model does not name land in ExtensionData.</summary>
public sealed class PipelineDefinition
{
    public string Id { get; init; } = "";
    public string? WorkflowName { get; init; }
    public string? Workflow { get; init; }
    public List<PipelineStageDefinition>? Stages { get; init; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// One declared pipeline stage. Which members a stage may carry depends on its kind (source,
/// extractor, validator, mapper, queue); the raw validation and mapper rules stay JSON until
/// normalized.
/// </summary>
public sealed class PipelineStageDefinition
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? ExtractorId { get; init; }
    public string? DestinationId { get; init; }
    public JsonElement? Input { get; init; }
    public JsonElement? Output { get; init; }
    public string? InputSchema { get; init; }
    public string? OutputSchema { get; init; }
    public string? PayloadSchema { get; init; }
    public string? Schema { get; init; }
    public string? SchemaPath { get; init; }
    public JsonElement? Validation { get; init; }
    public JsonElement? Mapper { get; init; }
    public string? MapperId { get; init; }
    public string? Queue { get; init; }
    public string? QueueName { get; init; }
    public string? Collection { get; init; }
    public string? CollectionName { get; init; }
    public string? Index { get; init; }
    public string? IndexName { get; init; }
    public string? Target { get; init; }
    public string? TargetName { get; init; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>Which generator produced a pipeline, and for which extractor.</summary>
public sealed record GeneratedPipelineGeneratorSummary(string GeneratorId, string ExtractorId, string? PipelineId);

/// <summary>
/// A generator's pipeline as read from the workspace: whether it was selected for its extractor,
/// the parsed pipeline and the issues found reading it.
/// </summary>
public sealed record GeneratedPipelineProjection(
    GeneratedPipelineGeneratorSummary Diagnostic,
    bool Selected,
    PipelineDefinition? Pipeline,
    IReadOnlyList<PipelineDiagnostic> Issues);
