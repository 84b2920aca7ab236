using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Bundles;

/// <summary>One written extractor-catalog shard: its projected catalog entry and exact bytes.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShardArtifact(WorkspaceRevisionProjectedEntry Entry, byte[] Content);

/// <summary>A revision's extractor catalogue as shards, or not accepted when the entries cannot be stored.</summary>
public sealed record WorkspaceRevisionExtractorCatalogShardProjection(bool Accepted, IReadOnlyList<WorkspaceRevisionExtractorCatalogShardArtifact> Artifacts);

/// <summary>
/// Splits a revision's catalogue entries, in their one stored form and ascending id order, into
/// shards of at most 128 entries at shard-NNNN.json under the reserved directory.
/// </summary>
public static class WorkspaceRevisionExtractorCatalogShardProjector
{
    public static WorkspaceRevisionExtractorCatalogShardProjection ProjectEntries(WorkspaceRevisionKey revision, IReadOnlyList<ExtractorCatalogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(entries);
        var rejected = new WorkspaceRevisionExtractorCatalogShardProjection(false, []);
        // Duplicate or invalid entries, and catalogues over the revision bound, are refused whole.
        if (entries.Count > ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerRevision || entries.Any(static entry => entry is null))
            return rejected;
        var ordered = entries.Select(static entry => entry.NormalizeImmutable()).OrderBy(static entry => entry.Id, StringComparer.Ordinal).ToArray();
        var chunks = ordered.Chunk(ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerShard).ToArray();
        if (chunks.Length > ExtractorCatalogSnapshotShardLimits.MaximumShardsPerRevision) return rejected;
        var artifacts = new List<WorkspaceRevisionExtractorCatalogShardArtifact>(chunks.Length);
        try
        {
            for (int index = 0; index < chunks.Length; index++)
            {
                byte[] bytes = WorkspaceRevisionExtractorCatalogShardPublication.Write(
                    new WorkspaceRevisionExtractorCatalogShard(ExtractorCatalogSnapshotShardLimits.CurrentSchemaVersion, revision.Normalize(), chunks[index]));
                artifacts.Add(new(new WorkspaceRevisionProjectedEntry(
                    $"{WorkspaceRevisionExtractorCatalogShardConstants.PathPrefix}shard-{index:D4}.json",
                    WorkspaceRevisionExtractorCatalogShardConstants.DeployableKind, WorkspaceRevisionHash.Sha256(bytes), bytes.Length), bytes));
            }
        }
        catch (WorkspaceRevisionContractException)
        {
            return rejected;
        }
        return new(true, artifacts);
    }
}
