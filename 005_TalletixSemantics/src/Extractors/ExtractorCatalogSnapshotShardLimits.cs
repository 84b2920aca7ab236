/*
 * Size, count and nesting ceilings for catalog snapshot shards. 128 shards of 128 entries would
 * allow 16384 entries, so the 10000-per-revision cap binds first.
 */
namespace Talletix.Semantics.Extractors;

public static class ExtractorCatalogSnapshotShardLimits
{
    public const int CurrentSchemaVersion = 1;
    public const int MaximumJsonDepth = 32;
    public const int MaximumEntriesPerShard = 128;
    public const int MaximumShardBytes = 4 * 1_048_576;
    public const int MaximumShardsPerRevision = 128;
    public const int MaximumEntriesPerRevision = 10_000;
}
