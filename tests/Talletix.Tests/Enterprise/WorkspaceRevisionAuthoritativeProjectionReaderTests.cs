/*
 * Checks that the authoritative projection reader takes the extractor catalogue from a catalogue
 * shard inside a revision. It also checks that the reader refuses a shard bound to another
 * revision, and a shard at the reserved path filed under an ordinary kind. Revision builds a root
 * over one content pack holding the shard and a script, with Store recording each artifact's bytes
 * by SHA-256. ResolveAsync serves those bytes back by descriptor digest, which is how the reader
 * reaches the leaf and the pack.
 */
using System.Text;
using Talletix.Enterprise.Bundles;
using Talletix.Semantics.Bundles;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Enterprise;

public sealed class WorkspaceRevisionAuthoritativeProjectionReaderTests
{
    /// <summary>
    /// The reserved catalogue-shard path. The tests file the shard here under either the deployable
    /// kind or an ordinary kind.
    /// </summary>
    private const string ShardPath = ".talletix/enterprise/extractor-catalog/shard-0000.json";
    /// <summary>
    /// Artifact bytes keyed by SHA-256 hex and filled by Store. Ordinal comparison matches digests
    /// exactly.
    /// </summary>
    private readonly Dictionary<string, byte[]> _artifacts = new(StringComparer.Ordinal);

    [Fact]
    public async Task The_extractor_catalogue_is_read_from_the_signed_catalog_and_ordinary_files_are_skipped()
    {
        var root = Revision(new WorkspaceRevisionKey("tenant-a", "workspace-a", "rev-1"), WorkspaceRevisionExtractorCatalogShardConstants.DeployableKind);

        var projections = await WorkspaceRevisionAuthoritativeProjectionReader.ReadAsync(root, ResolveAsync);

        // Only the shard's two entries come back, in shard order, so the script record added
        // nothing to the catalogue.
        Assert.Equal(["alpha", "beta"], projections.Extractors.Select(static entry => entry.Id));
        Assert.Empty(projections.PipelinePreflights);
        Assert.Empty(projections.LinkedCertificationPlans);
        Assert.Empty(projections.DiscoveryStages);
    }

    [Fact]
    public async Task A_shard_of_another_revision_or_a_reserved_path_under_an_ordinary_kind_is_refused()
    {
        // The shard names rev-0 while the root it sits in is rev-1, as if it had been copied from
        // another revision.
        var copied = Revision(new WorkspaceRevisionKey("tenant-a", "workspace-a", "rev-0"), WorkspaceRevisionExtractorCatalogShardConstants.DeployableKind);
        var foreign = await Assert.ThrowsAsync<WorkspaceRevisionContractException>(() => WorkspaceRevisionAuthoritativeProjectionReader.ReadAsync(copied, ResolveAsync).AsTask());
        Assert.Contains("different workspace revision", foreign.Message);

        // The revision matches, but the reserved shard path is filed under the json-document kind.
        var mislabelled = Revision(new WorkspaceRevisionKey("tenant-a", "workspace-a", "rev-1"), "json-document");
        var kind = await Assert.ThrowsAsync<WorkspaceRevisionContractException>(() => WorkspaceRevisionAuthoritativeProjectionReader.ReadAsync(mislabelled, ResolveAsync).AsTask());
        Assert.Contains("path and kind do not match", kind.Message);
    }

    /// <summary>
    /// Indexing throws KeyNotFoundException for any digest that Store did not record, so the reader
    /// can only reach artifacts built in Revision.
    /// </summary>
    private ValueTask<ReadOnlyMemory<byte>> ResolveAsync(WorkspaceRevisionArtifactDescriptor descriptor, CancellationToken cancellationToken) =>
        ValueTask.FromResult<ReadOnlyMemory<byte>>(_artifacts[descriptor.Sha256]);

    /// <summary>Root tenant-a/workspace-a/rev-1 whose one content pack holds a catalogue shard (bound to shardRevision) and a script.</summary>
    private WorkspaceRevisionRoot Revision(WorkspaceRevisionKey shardRevision, string shardKind)
    {
        // The shard is bound to shardRevision, which may differ from the root's own key rev-1.
        byte[] shard = WorkspaceRevisionExtractorCatalogShardPublication.Write(new WorkspaceRevisionExtractorCatalogShard(1, shardRevision, [Entry("alpha"), Entry("beta")]));
        byte[] script = Encoding.UTF8.GetBytes("export function run() { return 1; }\n");
        (string Path, string Kind, byte[] Bytes)[] files = [(ShardPath, shardKind, shard), ("scripts/main.js", "script-module", script)];
        // Pack entries keep the order of files, so the shard is entry 0 and the script is entry 1.
        // The leaf records below cite those same indices.
        byte[] pack = WorkspaceRevisionCanonical.WriteContentPack(new WorkspaceRevisionContentPack(
            files.Select(static file => new WorkspaceRevisionPackEntry(file.Path, WorkspaceRevisionHash.Sha256(file.Bytes), file.Bytes)).ToArray()));
        var packDescriptor = Store(WorkspaceRevisionArtifactKind.ContentPack, pack, files.Length);
        byte[] leaf = WorkspaceRevisionCanonical.WriteCatalogLeaf(new WorkspaceRevisionCatalogLeaf(files.Select((file, index) =>
            new WorkspaceRevisionCatalogRecord(file.Path, file.Kind, WorkspaceRevisionHash.Sha256(file.Bytes), file.Bytes.Length, packDescriptor, index)).ToArray()));
        var leafDescriptor = Store(WorkspaceRevisionArtifactKind.CatalogLeaf, leaf, files.Length);
        // The aggregate facts count both files and their combined bytes, one leaf of leaf.Length
        // bytes and one pack of pack.Length bytes, with zeros in the last two slots.
        return new WorkspaceRevisionRoot(WorkspaceRevisionContract.SchemaDiscriminator, "tenant-a", "workspace-a", "rev-1", "release-1",
            WorkspaceRevisionContract.ProjectionContractId, DateTimeOffset.UtcNow.AddMinutes(-1), null, leafDescriptor,
            new WorkspaceRevisionAggregateFacts(files.Length, shard.Length + script.Length, 1, leaf.Length, 1, pack.Length, 0, 0));
    }

    /// <summary>
    /// Creates the descriptor for the bytes and records them under its digest for ResolveAsync.
    /// Storing identical bytes again overwrites the entry with equal content.
    /// </summary>
    private WorkspaceRevisionArtifactDescriptor Store(WorkspaceRevisionArtifactKind kind, byte[] bytes, long files)
    {
        var descriptor = WorkspaceRevisionCanonical.CreateArtifactDescriptor(kind, bytes, files);
        _artifacts[descriptor.Sha256] = bytes;
        return descriptor;
    }

    /// <summary>
    /// Both entries point at scripts/main.js and its run export, so the two differ only in id and
    /// display name.
    /// </summary>
    private static ExtractorCatalogEntry Entry(string id) => new(id, id + " extractor", true, true, "web", "extractors.json", null, "module", "javascript",
        "scripts/main.js", "run", "schemas/input.json", "schemas/output.json", "talletix.extractorResult.v1", "api", [], [], []);
}
