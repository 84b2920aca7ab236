using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Bundles;

/// <summary>One shard of a revision's extractor catalogue: immutable entries in ascending id order.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShard(int SchemaVersion, WorkspaceRevisionKey Revision, IReadOnlyList<ExtractorCatalogEntry> Entries)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        WorkspaceRevisionProjectionShardCodec.ValidateHead(errors, SchemaVersion, ExtractorCatalogSnapshotShardLimits.CurrentSchemaVersion, Revision,
            Entries?.Count ?? 0, ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerShard);
        if (errors.Count > 0) return errors;
        // Entries must already be in their one stored form, compared by their serialized bytes.
        if (Entries!.Any(static entry => entry is null || entry.ValidateImmutable().Count > 0 ||
                !JsonSerializer.SerializeToUtf8Bytes(entry, WorkspaceRevisionProjectionShardCodec.JsonOptions).AsSpan()
                    .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(entry.NormalizeImmutable(), WorkspaceRevisionProjectionShardCodec.JsonOptions))))
            errors.Add("entries");
        else WorkspaceRevisionProjectionShardCodec.ValidateIds(errors, Entries!.Select(static entry => entry.Id));
        return errors;
    }
}
