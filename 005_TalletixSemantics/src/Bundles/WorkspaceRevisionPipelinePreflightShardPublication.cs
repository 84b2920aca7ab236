/*
 * Adapts the shared projection shard codec to pipeline-preflight shards, using their deployable
 * kind, reserved prefix, shard byte limit and Validate. Write is the publishing side. TryCreate is
 * the reading side, and its Write-equality check makes only Write's exact bytes readable.
 */
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

/// <summary>A pipeline-preflight shard read from its signed catalog record.</summary>
public sealed record WorkspaceRevisionPipelinePreflightShardPublication(WorkspaceRevisionProjectedEntry Projection, WorkspaceRevisionPipelinePreflightShard Shard)
{
    /// <summary>
    /// This throws instead of returning partial bytes when validation fails or the JSON is larger
    /// than MaximumShardBytes.
    /// </summary>
    public static byte[] Write(WorkspaceRevisionPipelinePreflightShard shard) =>
        WorkspaceRevisionProjectionShardCodec.Write(shard, PipelinePreflightSnapshotShardLimits.MaximumShardBytes, static value => value.Validate());

    public static bool TryCreate(WorkspaceRevisionProjectedEntry projection, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionPipelinePreflightShardPublication? publication, out IReadOnlyList<string> errors)
    {
        // A kind or path mismatch fails before the content is hashed or parsed.
        bool read = WorkspaceRevisionProjectionShardCodec.TryRead(projection, content, WorkspaceRevisionPipelinePreflightShardConstants.DeployableKind,
            WorkspaceRevisionPipelinePreflightShardConstants.IsReservedPath, PipelinePreflightSnapshotShardLimits.MaximumShardBytes,
            static (WorkspaceRevisionPipelinePreflightShard shard) => shard.Validate(), out WorkspaceRevisionPipelinePreflightShard? shard, out errors);
        // On failure publication stays null while errors still explains why.
        publication = read ? new(projection, shard!) : null;
        return read;
    }
}
