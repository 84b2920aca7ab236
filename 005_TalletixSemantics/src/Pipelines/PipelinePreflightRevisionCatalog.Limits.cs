/*
 * Declares the availability members of the partial preflight catalog interface. Alongside it are
 * the catalog's batch bound, the authoring failure codes for preflight snapshots and the shard
 * limits for storing them per revision.
 */
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Read-only access to one immutable revision's pipeline preflight snapshots produced by
/// stage-boundary contract validation.
/// </summary>
public partial interface IPipelinePreflightRevisionCatalog
{
    bool IsConfigured { get; }

    string UnavailableReason { get; }
}

public static class PipelinePreflightCatalogLimits
{
    public const int MaximumBatch = 100;
}

public static class PipelinePreflightSnapshotAuthoringFailureCodes
{
    public const string RevisionInvalid = "revision-invalid";
    public const string PreflightUnavailable = "preflight-unavailable";
    public const string SnapshotInvalid = "snapshot-invalid";
}

public static class PipelinePreflightSnapshotShardLimits
{
    public const int CurrentSchemaVersion = 1;
    public const int MaximumSnapshotsPerShard = 64;
    public const int MaximumShardBytes = 4 * 1_048_576;
    public const int MaximumShardsPerRevision = 256;
    /// <summary>
    /// The per-revision cap binds before the shard cap: 256 shards of 64 snapshots would allow
    /// 16384 snapshots, above 10000.
    /// </summary>
    public const int MaximumSnapshotsPerRevision = 10_000;
}
