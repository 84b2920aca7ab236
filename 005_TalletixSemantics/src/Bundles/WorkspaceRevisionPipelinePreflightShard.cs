/*
 * Checks one pipeline-preflight shard: first its shared head, then each snapshot.
 */
using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Pipelines;

namespace Talletix.Semantics.Bundles;

/// <summary>One shard of a revision's pipeline-preflight snapshots, in ascending pipeline id order.</summary>
public sealed record WorkspaceRevisionPipelinePreflightShard(int SchemaVersion, WorkspaceRevisionKey Revision, IReadOnlyList<WorkspaceRevisionPipelinePreflightSnapshot> Snapshots)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        WorkspaceRevisionProjectionShardCodec.ValidateHead(errors, SchemaVersion, PipelinePreflightSnapshotShardLimits.CurrentSchemaVersion, Revision,
            Snapshots?.Count ?? 0, PipelinePreflightSnapshotShardLimits.MaximumSnapshotsPerShard);
        // Returning here keeps a null Snapshots list, counted as 0, away from the per-snapshot
        // checks below.
        if (errors.Count > 0) return errors;
        // Pipeline ids are checked for identity and strict ordinal order only when every snapshot
        // is non-null and its Report is a JSON object.
        if (Snapshots!.Any(static snapshot => snapshot is null || snapshot.Report.ValueKind != JsonValueKind.Object)) errors.Add("snapshots");
        else WorkspaceRevisionProjectionShardCodec.ValidateIds(errors, Snapshots!.Select(static snapshot => snapshot.PipelineId));
        return errors;
    }
}
