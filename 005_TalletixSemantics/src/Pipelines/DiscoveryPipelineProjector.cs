/*
 * Defines a discovery pipeline plan as an immutable record, plus records for pages of mapped
 * output. The plan holds identifiers, three schema paths, a SHA-256 text, a validation rule set
 * and a mapper. Validate checks these again before a runner uses the plan. SatisfiesCompleteCount
 * calls Validate first, then tests a count against the minimum item rule. Each mapped record pairs
 * an ordinal with a JSON payload and an optional dedupe identity, and pages group these records
 * under a plan hash and a first ordinal.
 */
namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Exact v1 discovery-pipeline projection usable by both prepared-input
/// admission and IR v2 discovery without owning IR orchestration.
/// </summary>
public sealed record DiscoveryPipelinePlan
{
    /// <summary>
    /// Copies every argument unchanged and checks nothing, so an invalid plan can be built and is
    /// rejected only when Validate runs.
    /// </summary>
    public DiscoveryPipelinePlan(
        int SchemaVersion,
        string PipelineId,
        string GeneratorId,
        string ExtractorId,
        string DestinationId,
        string? WorkflowName,
        string SourceInputSchemaPath,
        string DiscoverySchemaPath,
        string PayloadSchemaPath,
        string EffectivePipelineSha256,
        PipelineValidationRuleSet Validation,
        PipelineMapperDefinition Mapper)
    {
        this.SchemaVersion = SchemaVersion;
        this.PipelineId = PipelineId;
        this.GeneratorId = GeneratorId;
        this.ExtractorId = ExtractorId;
        this.DestinationId = DestinationId;
        this.WorkflowName = WorkflowName;
        this.SourceInputSchemaPath = SourceInputSchemaPath;
        this.DiscoverySchemaPath = DiscoverySchemaPath;
        this.PayloadSchemaPath = PayloadSchemaPath;
        this.EffectivePipelineSha256 = EffectivePipelineSha256;
        this.Validation = Validation;
        this.Mapper = Mapper;
    }

    public int SchemaVersion { get; init; }
    public string PipelineId { get; init; }
    public string GeneratorId { get; init; }
    public string ExtractorId { get; init; }
    public string DestinationId { get; init; }
    public string? WorkflowName { get; init; }
    public string SourceInputSchemaPath { get; init; }
    public string DiscoverySchemaPath { get; init; }
    public string PayloadSchemaPath { get; init; }
    public string EffectivePipelineSha256 { get; init; }
    public PipelineValidationRuleSet Validation { get; init; }
    public PipelineMapperDefinition Mapper { get; init; }

    public void Deconstruct(
        out int SchemaVersion,
        out string PipelineId,
        out string GeneratorId,
        out string ExtractorId,
        out string DestinationId,
        out string? WorkflowName,
        out string SourceInputSchemaPath,
        out string DiscoverySchemaPath,
        out string PayloadSchemaPath,
        out string EffectivePipelineSha256,
        out PipelineValidationRuleSet Validation,
        out PipelineMapperDefinition Mapper)
    {
        SchemaVersion = this.SchemaVersion;
        PipelineId = this.PipelineId;
        GeneratorId = this.GeneratorId;
        ExtractorId = this.ExtractorId;
        DestinationId = this.DestinationId;
        WorkflowName = this.WorkflowName;
        SourceInputSchemaPath = this.SourceInputSchemaPath;
        DiscoverySchemaPath = this.DiscoverySchemaPath;
        PayloadSchemaPath = this.PayloadSchemaPath;
        EffectivePipelineSha256 = this.EffectivePipelineSha256;
        Validation = this.Validation;
        Mapper = this.Mapper;
    }

    /// <summary>Revalidates structural invariants before any runner uses the plan.</summary>
    public void Validate()
    {
        // Only schema version 1 is accepted, and null Validation or Mapper fails here, before the
        // member access further down.
        if (SchemaVersion != 1 || Validation is null || Mapper is null)
        {
            throw DiscoveryPipelineProjector.Invalid();
        }

        // The four required identities share a 256 limit, and WorkflowName is optional, so it is
        // checked only when present.
        foreach (var value in new[] { PipelineId, GeneratorId, ExtractorId, DestinationId })
        {
            WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(value, 256);
        }
        if (WorkflowName is not null)
        {
            WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(WorkflowName, 256);
        }
        foreach (var value in new[] { SourceInputSchemaPath, DiscoverySchemaPath, PayloadSchemaPath })
        {
            WorkspaceRevisions.WorkspaceRevisionPortablePath.RequireCanonical(value);
        }
        WorkspaceRevisions.WorkspaceRevisionHash.RequireSha256(EffectivePipelineSha256);
        // A null RequiredFields also fails, since null != 0 is true, so the list must exist and be
        // empty. MinItems is checked for negatives here and cleared with a copy before the shared
        // validator sees the rest. The mapper must use "items" mode and have at least one rule. No
        // rule may read from a source starting with "$input", compared ignoring case.
        if (Validation.MinItems < 0
            || Validation.RequiredFields?.Count != 0
            || !DataProductPipelinePlan.IsValidValidation(Validation with { MinItems = null })
            || !DataProductPipelinePlan.IsValidMapper(Mapper)
            || Mapper.Mode != "items"
            || Mapper.Rules.Count == 0
            || Mapper.Rules.Any(static rule =>
                rule.From?.StartsWith("$input", StringComparison.OrdinalIgnoreCase) == true))
        {
            throw DiscoveryPipelineProjector.Invalid();
        }
    }

    /// <summary>
    /// Validates on every call, so an invalid plan throws instead of returning false. A null
    /// MinItems counts as 0: a count of 0 passes, while MinItems 5 with a count of 3 fails. A
    /// negative count always fails.
    /// </summary>
    public bool SatisfiesCompleteCount(long count)
    {
        Validate();
        return count >= 0 && count >= Validation.MinItems.GetValueOrDefault();
    }
}

/// <summary>
/// DedupeIdentity may be null when an item carries no identity for deduplication.
/// </summary>
public sealed record DiscoveryPipelineMappedRecord(
    long Ordinal,
    System.Text.Json.JsonElement Payload,
    string? DedupeIdentity);

/// <summary>
/// PlanSha256 ties the page to the plan that produced it, and FirstOrdinal marks where the page
/// starts in the ordinal sequence.
/// </summary>
public sealed record DiscoveryPipelineMappedPage(
    string PlanSha256,
    long FirstOrdinal,
    IReadOnlyList<DiscoveryPipelineMappedRecord> Records);
