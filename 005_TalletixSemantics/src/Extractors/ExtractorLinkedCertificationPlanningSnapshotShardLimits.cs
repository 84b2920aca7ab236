/*
 * Shard bounds for planning snapshots. Eight full 4 MiB shards already reach the 32 MiB
 * MaximumTotalBytes, far below the 128-shard count cap.
 */
namespace Talletix.Semantics.Extractors;

public static class ExtractorLinkedCertificationPlanningSnapshotShardLimits
{
    public const int CurrentSchemaVersion = 1;
    public const int MaximumSnapshotsPerShard = 64;
    public const int MaximumShardBytes = 4 * 1_048_576;
    public const int MaximumTotalBytes = 32 * 1_048_576;
    public const int MaximumShardsPerRevision = 128;
    public const int MaximumSnapshotsPerRevision = 10_000;
}
