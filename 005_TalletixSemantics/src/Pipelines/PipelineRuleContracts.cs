using System.Text.Json;

namespace Talletix.Semantics.Pipelines;

/// <summary>One finding about a pipeline stage, located by pipeline, stage and field.</summary>
public sealed record PipelineDiagnostic(
    PipelineDiagnosticSeverity Severity,
    string Message,
    string PipelineId,
    int? PipelineIndex = null,
    string StageId = "",
    int? StageIndex = null,
    string Field = "",
    string? SchemaPath = null,
    string? SourcePath = null);

/// <summary>A mapper stage: version, mode ("object" or "items"), its field rules and the issues found reading it.</summary>
public sealed record PipelineMapperDefinition(
    int Version,
    string Mode,
    IReadOnlyList<PipelineMapperRule> Rules,
    IReadOnlyList<PipelineDiagnostic> Issues);

/// <summary>One mapper rule: target field To, taken From a path or a Constant, with a Default, a required flag and a value type.</summary>
public sealed record PipelineMapperRule(
    string To,
    string? From,
    JsonElement? Constant,
    JsonElement? Default,
    bool Required,
    string Type,
    IReadOnlyList<PipelineDiagnostic> Issues);

/// <summary>A validator stage: required fields, minimum item count, per-item rules, declared business rules and issues.</summary>
public sealed record PipelineValidationRuleSet(
    IReadOnlyList<string> RequiredFields,
    int? MinItems,
    PipelineValidationItemRules ItemRules,
    IReadOnlyList<PipelineBusinessRuleDeclaration> BusinessRules,
    IReadOnlyList<PipelineDiagnostic> Issues);

/// <summary>Rules each item must meet: required fields, URL fields, and the dedupe key or key fields.</summary>
public sealed record PipelineValidationItemRules(
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> UrlFields,
    string? DedupeKey,
    IReadOnlyList<string> KeyFields);

/// <summary>A business rule a validator declares but does not itself run; Status is kebab-case.</summary>
public sealed record PipelineBusinessRuleDeclaration(
    string Id,
    string Label,
    string? Description,
    string? Capability,
    string Status);
