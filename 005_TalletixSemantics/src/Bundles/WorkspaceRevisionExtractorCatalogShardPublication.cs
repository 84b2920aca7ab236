/*
 * Writes and reads extractor-catalog shards through the shared projection shard codec. The codec
 * enforces the shard kind, the reserved path, the byte limit and the shard's own validation.
 */
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

/// <summary>An extractor-catalog shard read from its signed catalog record.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShardPublication(WorkspaceRevisionProjectedEntry Projection, WorkspaceRevisionExtractorCatalogShard Shard)
{
    /// <summary>
    /// The codec serializes the shard only within the per-shard byte limit and after Validate
    /// reports no errors.
    /// </summary>
    public static byte[] Write(WorkspaceRevisionExtractorCatalogShard shard) =>
        WorkspaceRevisionProjectionShardCodec.Write(shard, ExtractorCatalogSnapshotShardLimits.MaximumShardBytes, static value => value.Validate());

    public static bool TryCreate(WorkspaceRevisionProjectedEntry projection, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionExtractorCatalogShardPublication? publication, out IReadOnlyList<string> errors)
    {
        // The projection must name the catalog shard kind and a path under the reserved prefix,
        // and the content must fit the byte limit and pass Validate.
        bool read = WorkspaceRevisionProjectionShardCodec.TryRead(projection, content, WorkspaceRevisionExtractorCatalogShardConstants.DeployableKind,
            WorkspaceRevisionExtractorCatalogShardConstants.IsReservedPath, ExtractorCatalogSnapshotShardLimits.MaximumShardBytes,
            static (WorkspaceRevisionExtractorCatalogShard shard) => shard.Validate(), out WorkspaceRevisionExtractorCatalogShard? shard, out errors);
        // A publication is built only when the read succeeds. Otherwise it stays null and the
        // errors come from the codec.
        publication = read ? new(projection, shard!) : null;
        return read;
    }
}
