using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Display-safe summary of one validator stage's gate. Record equality compares Diagnostics by
/// reference.
/// </summary>
public sealed record PipelineValidationGateSummary(
    string Id,
    string PipelineId,
    string StageId,
    string Label,
    string Description,
    string WorkflowName,
    string PipelineStatus,
    PipelineValidationGateSchemaSummary Schema,
    PipelineValidationGateRuleSummary Rules,
    ExtractorContractEndpointSummary? InputEndpoint,
    ExtractorContractEndpointSummary? OutputEndpoint,
    bool ContractBacked,
    bool PipelineReady,
    string ValidationState,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<PipelineValidationGateDiagnostic> Diagnostics);

/// <summary>The schema a gate checks against; HasReference is false when the gate names none.</summary>
public sealed record PipelineValidationGateSchemaSummary(string? SchemaPath, bool HasReference);

/// <summary>The rules a gate applies, as the validator stage declares them.</summary>
public sealed record PipelineValidationGateRuleSummary(
    IReadOnlyList<string> RequiredFields,
    int? MinItems,
    IReadOnlyList<string> ItemRequiredFields,
    IReadOnlyList<string> ItemUrlFields,
    string? ItemDedupeKey,
    IReadOnlyList<string> ItemKeyFields,
    IReadOnlyList<PipelineBusinessRuleDeclaration> BusinessRules);

/// <summary>One finding about a validation gate; PipelineId and StageId are null when the finding is not tied to them.</summary>
public sealed record PipelineValidationGateDiagnostic(
    PipelineValidationGateDiagnosticSeverity Severity,
    string Message,
    string? PipelineId,
    string? StageId,
    string Field,
    string? SchemaPath = null);
