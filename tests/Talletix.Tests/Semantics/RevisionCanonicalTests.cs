/*
 * Tests the canonical workspace revision format. A signed root names a catalog leaf, the leaf
 * lists each file and where it sits in a content pack, and every artifact is kept under a
 * descriptor made from its bytes. Revision builds such a graph in memory with two files and a
 * store keyed by descriptor; the graph verifier reads that store through a lookup function.
 * Further tests cover artifact checks, lease closures bound to a work identity, trust key
 * documents and pipeline rule normalization.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Semantics;

public class RevisionCanonicalTests
{
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("export default () => 1;");
    private static readonly byte[] Schema = Encoding.UTF8.GetBytes("""{"type":"object"}""");

    /// <summary>Builds a one-pack, one-leaf revision the way the release builder does and keeps its artifacts by descriptor.</summary>
    private static (WorkspaceRevisionRoot Root, Dictionary<WorkspaceRevisionArtifactDescriptor, byte[]> Store, WorkspaceRevisionArtifactDescriptor Pack) Revision()
    {
        var store = new Dictionary<WorkspaceRevisionArtifactDescriptor, byte[]>();
        // Pack entries are listed in path order, and each carries the SHA-256 of its own bytes.
        WorkspaceRevisionPackEntry[] entries =
        [
            new("a/main.js", WorkspaceRevisionHash.Sha256(Script), Script),
            new("b/schema.json", WorkspaceRevisionHash.Sha256(Schema), Schema)
        ];
        byte[] packBytes = WorkspaceRevisionCanonical.WriteContentPack(new WorkspaceRevisionContentPack(entries));
        // The descriptor is made from the written pack bytes, so any later change to those bytes
        // no longer matches it.
        var pack = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.ContentPack, packBytes, 2);
        store[pack] = packBytes;
        // Each catalog record points back into the pack by descriptor and entry index, 0 and 1.
        // The script record also declares a static dependency on the schema.
        WorkspaceRevisionCatalogRecord[] records =
        [
            new("a/main.js", "script-module", entries[0].ContentSha256, Script.Length, pack, 0, [new("b/schema.json", "static")]),
            new("b/schema.json", "schema", entries[1].ContentSha256, Schema.Length, pack, 1)
        ];
        byte[] leafBytes = WorkspaceRevisionCanonical.WriteCatalogLeaf(new WorkspaceRevisionCatalogLeaf(records));
        var leaf = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.CatalogLeaf, leafBytes, 2);
        store[leaf] = leafBytes;
        // The aggregates restate what the graph holds: two files, the combined payload length, and
        // the leaf and pack byte lengths. The verifier compares them against what it walks.
        var root = new WorkspaceRevisionRoot(WorkspaceRevisionContract.SchemaDiscriminator, "tenant", "workspace", "rev-1", "release-1",
            WorkspaceRevisionContract.ProjectionContractId, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), null, leaf,
            new WorkspaceRevisionAggregateFacts(2, Script.Length + Schema.Length, 1, leafBytes.Length, 1, packBytes.Length, 0, 0));
        return (root, store, pack);
    }

    [Fact]
    public void Signed_root_round_trips_verifies_and_walks_its_whole_graph()
    {
        var (root, store, _) = Revision();
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key signs the root's signing hash in fixed-width IEEE P1363 form. The envelope also
        // records the root's own SHA-256.
        byte[] signature = key.SignHash(WorkspaceRevisionCanonical.ComputeRootSigningHash(root), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var envelope = new WorkspaceRevisionRootEnvelope(root, new WorkspaceRevisionRootSignature("key-1",
            WorkspaceRevisionContract.SignatureAlgorithm, WorkspaceRevisionCanonical.ComputeRootSha256(root), signature));

        byte[] bytes = WorkspaceRevisionCanonical.WriteRootEnvelope(envelope);
        var reopened = WorkspaceRevisionCanonical.ReadRootEnvelope(bytes);
        // Rewriting the reopened envelope must give identical bytes, so reading loses nothing and
        // writing is deterministic.
        Assert.Equal(bytes, WorkspaceRevisionCanonical.WriteRootEnvelope(reopened));
        WorkspaceRevisionCanonical.VerifyRootSignature(reopened, key);

        // The verifier fetches each descriptor's bytes from the store. Its totals must match the
        // two files, their combined length and the stored bytes declared in the root.
        var verification = WorkspaceRevisionPublicationGraphVerifier.Verify(reopened.Root, descriptor => store[descriptor]);
        Assert.Equal(2, verification.LogicalFileCount);
        Assert.Equal(Script.Length + Schema.Length, verification.ExpandedBytes);
        Assert.Equal(root.Aggregates.StoredBytes, verification.StoredBytes);

        // Another key, a trailing byte, or a root whose aggregates lie are all refused.
        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(WorkspaceRevisionFailureCodes.SignatureInvalid,
            Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionCanonical.VerifyRootSignature(reopened, other)).Code);
        Assert.Equal(WorkspaceRevisionFailureCodes.TrailingBytes,
            Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionCanonical.ReadRootEnvelope([.. bytes, 0])).Code);
        // Setting ExpandedBytes to 1 while the files total more makes the walk fail with
        // RootAggregate.
        var lying = root with { Aggregates = root.Aggregates with { ExpandedBytes = 1 } };
        Assert.Equal(WorkspaceRevisionFailureCodes.RootAggregate, Assert.Throws<WorkspaceRevisionContractException>(
            () => WorkspaceRevisionPublicationGraphVerifier.Verify(lying, descriptor => store[descriptor])).Code);
    }

    [Fact]
    public void Artifacts_must_match_their_descriptor_and_their_own_domain()
    {
        var (root, store, pack) = Revision();
        byte[] packBytes = store[pack];
        WorkspaceRevisionCanonical.VerifyArtifact(pack, packBytes);
        // Flipping the low bit of the last byte is enough to break the match with the descriptor.
        byte[] changed = (byte[])packBytes.Clone();
        changed[^1] ^= 1;
        Assert.Equal(WorkspaceRevisionFailureCodes.ArtifactReference,
            Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionCanonical.VerifyArtifact(pack, changed)).Code);
        // Pack bytes are not a leaf, however well formed.
        Assert.Equal(WorkspaceRevisionFailureCodes.Domain,
            Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionCanonical.ReadCatalogLeaf(packBytes)).Code);
        Assert.Equal(2, WorkspaceRevisionCanonical.ReadCatalogLeaf(store[root.CatalogRoot]).Records.Count);
    }

    [Fact]
    public void Lease_closure_binding_reads_only_the_closure_its_identity_names()
    {
        var (_, _, pack) = Revision();
        string rootSha = new string('a', 64), work = new string('b', 64);
        // The closure lists one entry taken from the pack, and the pack itself as its only
        // artifact.
        var closure = new WorkspaceRevisionExactClosure(rootSha, work,
            [new WorkspaceRevisionClosureEntry("a/main.js", "script-module", WorkspaceRevisionHash.Sha256(Script), Script.Length, pack, 0)], [pack]);
        byte[] bytes = WorkspaceRevisionCanonical.WriteExactClosure(closure);
        // The identity restates the root and work digests plus the hash and length of the closure
        // bytes. ValidateAndRead reads only bytes that agree with it.
        var identity = new WorkspaceRevisionLeaseClosureIdentity(rootSha, work, WorkspaceRevisionHash.Sha256(bytes), bytes.Length, 1, Script.Length, 1);

        var read = new WorkspaceRevisionLeaseClosureBinding(identity, bytes).ValidateAndRead();
        Assert.Equal(closure.Entries.Single(), read.Entries.Single());
        // Putting the root digest in place of the work input digest breaks the identity and fails
        // with the Proof code.
        Assert.Equal(WorkspaceRevisionClosureFailureCodes.Proof, Assert.Throws<WorkspaceRevisionContractException>(
            () => new WorkspaceRevisionLeaseClosureBinding(identity with { WorkInputSha256 = rootSha }, bytes).ValidateAndRead()).Code);
        // A closure file whose bytes come from an artifact the closure does not list is invalid.
        var stray = closure with { Artifacts = [closure.Artifacts[0] with { Sha256 = new string('c', 64) }] };
        Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionCanonical.WriteExactClosure(stray));
    }

    [Fact]
    public void Trust_documents_need_the_schema_and_unique_sound_keys()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The trust key holds its public key as base64 SubjectPublicKeyInfo.
        var trusted = new WorkspaceRevisionTrustKey("key-1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), true,
            new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        Assert.Empty(new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [trusted]).Validate());
        // Validate returns the names of bad parts: a repeated key yields keys, a foreign schema
        // yields schema, and an undecodable public key yields only publicKeySpki.
        Assert.Contains("keys", new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [trusted, trusted]).Validate());
        Assert.Contains("schema", new WorkspaceRevisionTrustDocument("other", [trusted]).Validate());
        Assert.Equal(["publicKeySpki"], (trusted with { PublicKeySpki = "not base64!" }).Validate());
    }

    [Fact]
    public void Pipeline_rules_normalize_aliases_and_report_unsupported_mappers()
    {
        var issues = new List<PipelineDiagnostic>();
        using var validation = JsonDocument.Parse("""{"requires":["id"],"minItems":1,"itemRules":{"urls":["url"],"key":"id"}}""");
        // The requires alias lands in RequiredFields, and the itemRules urls and key land in
        // UrlFields and DedupeKey. The shared issues list collects diagnostics and stays empty for
        // these inputs.
        var rules = PipelineRuleNormalizer.NormalizeValidationRules(validation.RootElement, "p", 0, "validate", 2, issues)!;
        Assert.Equal(["id"], rules.RequiredFields);
        Assert.Equal(["url"], rules.ItemRules.UrlFields);
        Assert.Equal("id", rules.ItemRules.DedupeKey);
        Assert.True(DataProductPipelinePlan.IsValidValidation(rules));

        using var mapper = JsonDocument.Parse("""{"mode":"ITEMS","rules":[{"to":"title","from":"name"}]}""");
        var mapped = PipelineRuleNormalizer.NormalizeMapper(mapper.RootElement, "p", 0, "map", 3, issues)!;
        // Mode is lowered, so ITEMS becomes items.
        Assert.Equal("items", mapped.Mode);
        Assert.True(DataProductPipelinePlan.IsValidMapper(mapped));
        Assert.Empty(issues);

        using var bad = JsonDocument.Parse("""{"mode":"table","rules":[]}""");
        // An unsupported mode and an empty rule list still return a result, carrying one issue per
        // bad field in this order, and the plan rejects it.
        var rejected = PipelineRuleNormalizer.NormalizeMapper(bad.RootElement, "p", 0, "map", 3, issues)!;
        Assert.Equal(["mapper.mode", "mapper.rules"], rejected.Issues.Select(issue => issue.Field));
        Assert.False(DataProductPipelinePlan.IsValidMapper(rejected));
    }
}
