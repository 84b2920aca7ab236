/*
 * Builds, in its constructor, a complete signed revision for tests. The script bytes become a
 * standalone blob descriptor, and a catalog leaf lists that one file against the blob. A root
 * points at the leaf with aggregate counts, and that root is signed and written out as envelope
 * bytes. TrustKey and TrustDocumentUtf8 publish the public half of Key so that a trust store can
 * accept the envelope. The fixture owns Key and disposes it.
 */
using System.Security.Cryptography;
using System.Text;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Tests.Enterprise;

/// <summary>One signed single-file revision, built with the program's canonical writer, and the trust document for its key.</summary>
public sealed class EnterpriseRevisionFixture : IDisposable
{
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public byte[] Content { get; } = Encoding.UTF8.GetBytes("export default 1;\n");
    public WorkspaceRevisionArtifactDescriptor Blob { get; }
    public byte[] LeafBytes { get; }
    public WorkspaceRevisionArtifactDescriptor Leaf { get; }
    public WorkspaceRevisionRootEnvelope Envelope { get; }
    public byte[] RootBytes { get; }

    public EnterpriseRevisionFixture(string keyId = "release-key", ECDsa? signer = null)
    {
        Blob = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.StandaloneBlob, Content, 1);
        LeafBytes = WorkspaceRevisionCanonical.WriteCatalogLeaf(new WorkspaceRevisionCatalogLeaf([
            new WorkspaceRevisionCatalogRecord("scripts/main.js", "script-module", WorkspaceRevisionHash.Sha256(Content), Content.Length, Blob, -1, [])]));
        Leaf = WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.CatalogLeaf, LeafBytes, 1);
        var root = new WorkspaceRevisionRoot(WorkspaceRevisionContract.SchemaDiscriminator, "tenant-a", "workspace-a", "rev-1", "release-1",
            WorkspaceRevisionContract.ProjectionContractId, DateTimeOffset.UtcNow.AddMinutes(-1), null, Leaf,
            new WorkspaceRevisionAggregateFacts(1, Content.Length, 1, LeafBytes.Length, 0, 0, 1, Content.Length));
        // A caller-supplied signer signs while the envelope still names keyId, which yields an
        // envelope whose signature does not match the trusted Key. The IEEE P1363 format gives the
        // raw fixed-width r and s concatenated, 64 bytes for P-256.
        byte[] signature = (signer ?? Key).SignHash(WorkspaceRevisionCanonical.ComputeRootSigningHash(root), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        Envelope = new WorkspaceRevisionRootEnvelope(root, new WorkspaceRevisionRootSignature(keyId, WorkspaceRevisionContract.SignatureAlgorithm,
            WorkspaceRevisionCanonical.ComputeRootSha256(root), signature));
        RootBytes = WorkspaceRevisionCanonical.WriteRootEnvelope(Envelope);
    }

    /// <summary>
    /// Exports the fixture's own Key as base64 SubjectPublicKeyInfo, so only envelopes signed by
    /// Key, not by a supplied signer, can verify against this trust key.
    /// </summary>
    public WorkspaceRevisionTrustKey TrustKey(string keyId = "release-key") =>
        new(keyId, Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()), true, DateTimeOffset.UtcNow.AddDays(-1));

    /// <summary>
    /// Serializes a trust document holding just this one key, using the web (camelCase) serializer
    /// defaults.
    /// </summary>
    public byte[] TrustDocumentUtf8(string keyId = "release-key") => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
        new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator, [TrustKey(keyId)]), System.Text.Json.JsonSerializerOptions.Web);

    public void Dispose() => Key.Dispose();
}
