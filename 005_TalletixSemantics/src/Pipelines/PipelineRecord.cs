namespace Talletix.Semantics.Pipelines;

/// <summary>
/// One normalized pipeline from pipelines.json (or a generated template), with its stages in
/// declared order. OriginKind tells a hand-written entry from a generated one; the template and
/// generator ids are set only for generated pipelines.
/// </summary>
public sealed record PipelineRecord(
    string Id,
    string Label,
    string? Description,
    string? WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string? SourcePath,
    string OriginKind,
    string? TemplateId,
    string? GeneratorId,
    string? GeneratedFromExtractorId,
    IReadOnlyList<PipelineStageRecord> Stages);

/// <summary>
/// One normalized stage. Issues are the problems found reading this stage; the endpoints are what
/// the stage itself declares, before any extractor, gate, mapper or destination contract replaces them.
/// </summary>
public sealed record PipelineStageRecord(
    string Id,
    string Kind,
    string Label,
    string? ExtractorId,
    string? MapperId,
    string? DestinationId,
    PipelineStageEndpoint? Input,
    PipelineStageEndpoint? Output,
    string? SchemaPath,
    string? PayloadSchemaPath,
    string? QueueName,
    string? CollectionName,
    string? IndexName,
    string? Target,
    string? ExpectedMutationKind,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<PipelineDiagnostic> Issues);

/// <summary>
/// A stage-declared input or output. PathIsSafe is false for a schema path outside the workspace;
/// Exists tells whether the schema file was found.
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
