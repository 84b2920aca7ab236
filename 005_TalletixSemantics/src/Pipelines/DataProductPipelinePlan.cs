namespace Talletix.Semantics.Pipelines;

public static class DataProductPipelinePlanConstants
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// The kind string and schema version together identify the artifact, so either change makes
    /// existing plans unreadable.
    /// </summary>
    public const string ArtifactKind = "data-product-pipeline-plan";
}

public static class DataProductPipelinePlanLimits
{
    public const int MaximumArtifactBytes = 256 * 1024;

    // A revision (one immutable contract IR) maps to exactly one pipeline plan, so these are the
    // absolute ceilings a single plan's artifact and semantics may grow to.
    public const int MaximumRules = 256;
    public const int MaximumFields = 256;
}

/// <summary>
/// The validation and mapping a data-product pipeline applies, as stored in its plan artifact.
/// Only rule sets that read back without error diagnostics are valid.
/// </summary>
public sealed record DataProductPipelinePlan(
    int SchemaVersion,
    string PipelineId,
    PipelineValidationRuleSet Validation,
    PipelineMapperDefinition? Mapper)
{
    public static bool IsValidValidation(PipelineValidationRuleSet? validation) =>
        validation is { RequiredFields: not null, ItemRules: not null, BusinessRules: not null, Issues: not null } &&
        validation.MinItems is null or >= 0 &&
        validation.RequiredFields.Count <= DataProductPipelinePlanLimits.MaximumFields &&
        validation.RequiredFields.All(static field => !string.IsNullOrWhiteSpace(field)) &&
        validation.RequiredFields.Distinct(StringComparer.Ordinal).Count() == validation.RequiredFields.Count &&
        validation.BusinessRules.Count <= DataProductPipelinePlanLimits.MaximumRules &&
        !validation.Issues.Any(static issue => issue.Severity == PipelineDiagnosticSeverity.Error);

    public static bool IsValidMapper(PipelineMapperDefinition? mapper) =>
        mapper is { Rules: not null, Issues: not null } && mapper.Version == 1 && mapper.Mode is "object" or "items" &&
        mapper.Rules.Count <= DataProductPipelinePlanLimits.MaximumRules &&
        mapper.Rules.All(static rule => !string.IsNullOrWhiteSpace(rule.To) && rule.Issues is { Count: 0 } && (rule.From is not null || rule.Constant is not null || rule.Default is not null)) &&
        mapper.Rules.Select(static rule => rule.To).Distinct(StringComparer.Ordinal).Count() == mapper.Rules.Count &&
        !mapper.Issues.Any(static issue => issue.Severity == PipelineDiagnosticSeverity.Error);
}
