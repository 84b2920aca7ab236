/*
 * Adapts the shared projection shard codec to linked-certification planning shards. It supplies
 * the deployable kind, the reserved path check, the byte limit from the extractor shard limits,
 * and the shard's own Validate. Write produces the bytes to publish. TryCreate checks a catalog
 * projection against its content and pairs the two.
 */
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

/// <summary>A linked-certification planning shard read from its signed catalog record.</summary>
public sealed record WorkspaceRevisionLinkedCertificationPlanningShardPublication(WorkspaceRevisionProjectedEntry Projection, WorkspaceRevisionLinkedCertificationPlanningShard Shard)
{
    /// <summary>
    /// This throws a WorkspaceRevisionContractException with the Schema code when Validate reports
    /// any error or the JSON is larger than MaximumShardBytes.
    /// </summary>
    public static byte[] Write(WorkspaceRevisionLinkedCertificationPlanningShard shard) =>
        WorkspaceRevisionProjectionShardCodec.Write(shard, ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumShardBytes, static value => value.Validate());

    public static bool TryCreate(WorkspaceRevisionProjectedEntry projection, ReadOnlyMemory<byte> content,
        out WorkspaceRevisionLinkedCertificationPlanningShardPublication? publication, out IReadOnlyList<string> errors)
    {
        // The errors, in order, are "projection", "content", "json", then the validation errors,
        // then "canonical".
        bool read = WorkspaceRevisionProjectionShardCodec.TryRead(projection, content, WorkspaceRevisionLinkedCertificationPlanningShardConstants.DeployableKind,
            WorkspaceRevisionLinkedCertificationPlanningShardConstants.IsReservedPath, ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumShardBytes,
            static (WorkspaceRevisionLinkedCertificationPlanningShard shard) => shard.Validate(), out WorkspaceRevisionLinkedCertificationPlanningShard? shard, out errors);
        // When read is true, shard is non-null, because the codec returns true only after a
        // successful deserialize.
        publication = read ? new(projection, shard!) : null;
        return read;
    }
}
