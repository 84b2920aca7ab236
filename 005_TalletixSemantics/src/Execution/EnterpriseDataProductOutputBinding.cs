using Talletix.Semantics.DataProducts;

namespace Talletix.Semantics.Execution;

/// <summary>Where a leased work unit's output goes: the data product's record schema revision and its pinned plan and schema files.</summary>
public sealed record EnterpriseDataProductOutputBinding(
    string RecordSchemaRevisionId,
    DataProductPipelineArtifact PipelineArtifact,
    DataProductRecordSchemaArtifact RecordSchemaArtifact)
{
    /// <summary>An empty map when the binding is sound; otherwise one entry per failing member.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> errors = new(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(RecordSchemaRevisionId) || RecordSchemaRevisionId.Trim() != RecordSchemaRevisionId || RecordSchemaRevisionId.Length > 256)
            errors[nameof(RecordSchemaRevisionId)] = ["RecordSchemaRevisionId is required and bounded."];
        if (PipelineArtifact is null || PipelineArtifact.Validate().Count > 0) errors[nameof(PipelineArtifact)] = ["PipelineArtifact is invalid."];
        if (RecordSchemaArtifact is null || RecordSchemaArtifact.Validate().Count > 0) errors[nameof(RecordSchemaArtifact)] = ["RecordSchemaArtifact is invalid."];
        return errors;
    }
}
