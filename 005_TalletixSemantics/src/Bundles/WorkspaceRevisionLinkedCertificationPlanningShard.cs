/*
 * Checks one linked-certification planning shard against the shared head rules and then
 * per-snapshot rules, returning error keys; an empty list means the shard is valid.
 */
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.Bundles;

/// <summary>
/// One shard of a revision's linked-certification plans, in ascending parent extractor id order;
/// every plan belongs to the shard's revision.
/// </summary>
public sealed record WorkspaceRevisionLinkedCertificationPlanningShard(int SchemaVersion, WorkspaceRevisionKey Revision, IReadOnlyList<ExtractorLinkedCertificationPlanningRevisionRecord> Snapshots)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        // A null Snapshots counts as zero items, which fails the count check.
        WorkspaceRevisionProjectionShardCodec.ValidateHead(errors, SchemaVersion, ExtractorLinkedCertificationPlanningSnapshotShardLimits.CurrentSchemaVersion, Revision,
            Snapshots?.Count ?? 0, ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumSnapshotsPerShard);
        // Returning here keeps a null Snapshots from being dereferenced below.
        if (errors.Count > 0) return errors;
        // Id order is checked only when every snapshot is non-null, so the selector never meets a
        // null.
        if (Snapshots!.Any(snapshot => snapshot is null || snapshot.Revision != Revision || string.IsNullOrWhiteSpace(snapshot.PlanJson))) errors.Add("snapshots");
        else WorkspaceRevisionProjectionShardCodec.ValidateIds(errors, Snapshots!.Select(static snapshot => snapshot.ParentExtractorId));
        return errors;
    }
}
