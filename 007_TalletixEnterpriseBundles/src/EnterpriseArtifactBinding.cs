/*
 * Binds an extractor id and a record schema revision id to a pipeline artifact and a record schema
 * artifact. It checks that all four are present and valid, and it can produce a trimmed copy with
 * both artifacts normalized.
 */
using Talletix.Semantics.DataProducts;
using System.Collections.Generic;

namespace Talletix.Enterprise.Bundles;

public sealed record EnterpriseArtifactBinding(
    string ExtractorId,
    string RecordSchemaRevisionId,
    DataProductPipelineArtifact PipelineArtifact,
    DataProductRecordSchemaArtifact RecordSchemaArtifact)
{
    /// <summary>
    /// Returns one message per failing member, keyed by member name; an empty dictionary means
    /// valid. Ids are measured after trimming, so padded ids pass and 257 non-space characters
    /// fail. Each artifact's own error details are reduced to a single message.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> errors = new(System.StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(ExtractorId) || ExtractorId.Trim().Length > 256) errors["ExtractorId"] = new[] { "ExtractorId is required and bounded." };
        if (string.IsNullOrWhiteSpace(RecordSchemaRevisionId) || RecordSchemaRevisionId.Trim().Length > 256) errors["RecordSchemaRevisionId"] = new[] { "RecordSchemaRevisionId is required and bounded." };
        if (PipelineArtifact is null || PipelineArtifact.Validate().Count > 0) errors["PipelineArtifact"] = new[] { "PipelineArtifact is invalid." };
        if (RecordSchemaArtifact is null || RecordSchemaArtifact.Validate().Count > 0) errors["RecordSchemaArtifact"] = new[] { "RecordSchemaArtifact is invalid." };
        return errors;
    }
    public EnterpriseArtifactBinding Normalize() => this with { ExtractorId = ExtractorId?.Trim() ?? string.Empty, RecordSchemaRevisionId = RecordSchemaRevisionId?.Trim() ?? string.Empty, PipelineArtifact = PipelineArtifact?.Normalize(), RecordSchemaArtifact = RecordSchemaArtifact?.Normalize() };
}
