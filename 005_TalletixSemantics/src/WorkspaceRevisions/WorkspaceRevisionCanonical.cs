using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// The one canonical byte form of every revision structure. Each structure starts with its own
/// domain string; numbers are big-endian, strings are UTF-8 with a 32-bit length, and readers reject
/// any byte the writer would not have produced, so equal values always give equal bytes and hashes.
/// </summary>
public static class WorkspaceRevisionCanonical
{
    public static string ComputeRootSha256(WorkspaceRevisionRoot root) => WorkspaceRevisionHash.Sha256(WriteRoot(root));

    /// <summary>SHA-256 over the signing domain followed by the canonical root bytes; this is what the key signs.</summary>
    public static byte[] ComputeRootSigningHash(WorkspaceRevisionRoot root)
    {
        var writer = new Writer(WorkspaceRevisionContract.RootSigningDomain);
        writer.Bytes(WriteRoot(root));
        return SHA256.HashData(writer.ToArray());
    }

    /// <summary>Throws CryptographicException when the signature does not verify under the key.</summary>
    public static void VerifyRootSignature(WorkspaceRevisionRootEnvelope envelope, ECDsa key)
    {
        envelope.Validate();
        if (!key.VerifyHash(ComputeRootSigningHash(envelope.Root), envelope.Signature.Value, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("The workspace-revision root signature does not verify.");
    }

    public static byte[] WriteRootEnvelope(WorkspaceRevisionRootEnvelope envelope)
    {
        envelope.Validate();
        var writer = new Writer(WorkspaceRevisionContract.RootEnvelopeCanonicalDomain);
        writer.Bytes(WriteRoot(envelope.Root));
        writer.String(envelope.Signature.KeyId); writer.String(envelope.Signature.Algorithm);
        writer.String(envelope.Signature.RootSha256); writer.Bytes(envelope.Signature.Value);
        return writer.ToArray();
    }

    public static WorkspaceRevisionRootEnvelope ReadRootEnvelope(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.RootEnvelopeCanonicalDomain);
        byte[] rootBytes = reader.Bytes();
        var root = ReadRoot(rootBytes);
        var envelope = new WorkspaceRevisionRootEnvelope(root, new WorkspaceRevisionRootSignature(reader.String(), reader.String(), reader.String(), reader.Bytes()));
        reader.End();
        envelope.Validate();
        return envelope;
    }

    public static WorkspaceRevisionArtifactDescriptor CreateArtifactDescriptor(WorkspaceRevisionArtifactKind kind, ReadOnlySpan<byte> bytes, long logicalFileCount)
    {
        var descriptor = new WorkspaceRevisionArtifactDescriptor(kind, WorkspaceRevisionHash.Sha256(bytes), bytes.Length, logicalFileCount);
        descriptor.Validate();
        return descriptor;
    }

    /// <summary>Checks length and hash, then that structured artifacts parse in their canonical form.</summary>
    public static void VerifyArtifact(WorkspaceRevisionArtifactDescriptor descriptor, ReadOnlySpan<byte> bytes)
    {
        descriptor.Validate();
        if (bytes.Length != descriptor.StoredLength || WorkspaceRevisionHash.Sha256(bytes) != descriptor.Sha256)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Digest, "Artifact bytes do not match their descriptor.");
        long count = descriptor.Kind switch
        {
            WorkspaceRevisionArtifactKind.CatalogLeaf => ReadCatalogLeaf(bytes).Records.Count,
            WorkspaceRevisionArtifactKind.CatalogIndex => ReadCatalogIndex(bytes).Children.Sum(child => child.Artifact.LogicalFileCount),
            WorkspaceRevisionArtifactKind.ContentPack => ReadContentPack(bytes).Entries.Count,
            _ => 1
        };
        if (count != descriptor.LogicalFileCount)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Count, "Artifact logical file count does not match its descriptor.");
    }

    public static byte[] WriteCatalogLeaf(WorkspaceRevisionCatalogLeaf leaf)
    {
        Require(leaf.Records.Count > 0, WorkspaceRevisionFailureCodes.Count);
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(leaf.Records.Select(record => record.Path));
        var writer = new Writer(WorkspaceRevisionContract.CatalogLeafCanonicalDomain);
        writer.Int(leaf.Records.Count);
        foreach (var record in leaf.Records)
        {
            record.Validate();
            writer.String(record.Path); writer.String(record.DeployableKind); writer.String(record.ContentSha256);
            writer.Long(record.ContentLength); writer.Descriptor(record.ContentArtifact); writer.Int(record.PackEntryIndex);
            var dependencies = record.Dependencies ?? [];
            writer.Int(dependencies.Count);
            foreach (var dependency in dependencies) { writer.String(dependency.Path); writer.String(dependency.Mode); writer.String(dependency.GeneratedBinding ?? ""); }
        }
        return writer.ToArray();
    }

    public static WorkspaceRevisionCatalogLeaf ReadCatalogLeaf(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.CatalogLeafCanonicalDomain);
        var records = new WorkspaceRevisionCatalogRecord[reader.Count(1)];
        for (int i = 0; i < records.Length; i++)
        {
            string path = reader.String(), kind = reader.String(), sha = reader.String();
            long length = reader.Long(); var artifact = reader.Descriptor(); int index = reader.Int();
            var dependencies = new WorkspaceRevisionDependencyReference[reader.Count(0)];
            for (int d = 0; d < dependencies.Length; d++)
            {
                string dependency = reader.String(), mode = reader.String(), binding = reader.String();
                dependencies[d] = new WorkspaceRevisionDependencyReference(dependency, mode, binding.Length == 0 ? null : binding);
            }
            records[i] = new WorkspaceRevisionCatalogRecord(path, kind, sha, length, artifact, index, dependencies);
        }
        reader.End();
        var leaf = new WorkspaceRevisionCatalogLeaf(records);
        return Canonical(bytes, leaf, WriteCatalogLeaf(leaf));
    }

    public static byte[] WriteCatalogIndex(WorkspaceRevisionCatalogIndex index)
    {
        Require(index.Children.Count > 0, WorkspaceRevisionFailureCodes.Count);
        var writer = new Writer(WorkspaceRevisionContract.CatalogIndexCanonicalDomain);
        writer.Int(index.Children.Count);
        long next = 0; string? previous = null;
        foreach (var child in index.Children)
        {
            child.Artifact.Validate();
            WorkspaceRevisionPortablePath.RequireCanonical(child.FirstPath); WorkspaceRevisionPortablePath.RequireCanonical(child.LastPath);
            Require(child.FirstLogicalIndex == next, WorkspaceRevisionFailureCodes.CatalogGap);
            Require(string.CompareOrdinal(child.FirstPath, child.LastPath) <= 0 && (previous is null || string.CompareOrdinal(previous, child.FirstPath) < 0)
                && child.Artifact.Kind is WorkspaceRevisionArtifactKind.CatalogLeaf or WorkspaceRevisionArtifactKind.CatalogIndex, WorkspaceRevisionFailureCodes.CatalogRange);
            next = checked(next + child.Artifact.LogicalFileCount); previous = child.LastPath;
            writer.Long(child.FirstLogicalIndex); writer.String(child.FirstPath); writer.String(child.LastPath); writer.Descriptor(child.Artifact);
        }
        return writer.ToArray();
    }

    public static WorkspaceRevisionCatalogIndex ReadCatalogIndex(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.CatalogIndexCanonicalDomain);
        var children = new WorkspaceRevisionCatalogChild[reader.Count(1)];
        for (int i = 0; i < children.Length; i++)
            children[i] = new WorkspaceRevisionCatalogChild(reader.Long(), reader.String(), reader.String(), reader.Descriptor());
        reader.End();
        var index = new WorkspaceRevisionCatalogIndex(children);
        return Canonical(bytes, index, WriteCatalogIndex(index));
    }

    public static byte[] WriteContentPack(WorkspaceRevisionContentPack pack)
    {
        Require(pack.Entries.Count > 0, WorkspaceRevisionFailureCodes.Count);
        var writer = new Writer(WorkspaceRevisionContract.ContentPackCanonicalDomain);
        writer.Int(pack.Entries.Count);
        foreach (var entry in pack.Entries)
        {
            WorkspaceRevisionPortablePath.RequireCanonical(entry.Path);
            Require(WorkspaceRevisionHash.Sha256(entry.Content.Span) == entry.ContentSha256, WorkspaceRevisionFailureCodes.PackContent);
            writer.String(entry.Path); writer.String(entry.ContentSha256); writer.Bytes(entry.Content.Span);
        }
        return writer.ToArray();
    }

    public static WorkspaceRevisionContentPack ReadContentPack(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.ContentPackCanonicalDomain);
        var entries = new WorkspaceRevisionPackEntry[reader.Count(1)];
        for (int i = 0; i < entries.Length; i++) entries[i] = new WorkspaceRevisionPackEntry(reader.String(), reader.String(), reader.Bytes());
        reader.End();
        var pack = new WorkspaceRevisionContentPack(entries);
        return Canonical(bytes, pack, WriteContentPack(pack));
    }

    public static byte[] WriteExactClosure(WorkspaceRevisionExactClosure closure)
    {
        closure.Validate();
        var writer = new Writer(WorkspaceRevisionContract.ExactClosureCanonicalDomain);
        writer.String(closure.RevisionRootSha256); writer.String(closure.WorkInputSha256);
        writer.Int(closure.Artifacts.Count);
        foreach (var artifact in closure.Artifacts) writer.Descriptor(artifact);
        writer.Int(closure.Entries.Count);
        foreach (var entry in closure.Entries)
        {
            writer.String(entry.Path); writer.String(entry.DeployableKind); writer.String(entry.ContentSha256);
            writer.Long(entry.ContentLength); writer.Int(closure.Artifacts.ToList().IndexOf(entry.ContentArtifact)); writer.Int(entry.PackEntryIndex);
        }
        return writer.ToArray();
    }

    public static WorkspaceRevisionExactClosure ReadExactClosure(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.ExactClosureCanonicalDomain);
        string root = reader.String(), input = reader.String();
        var artifacts = new WorkspaceRevisionArtifactDescriptor[reader.Count(0)];
        for (int i = 0; i < artifacts.Length; i++) artifacts[i] = reader.Descriptor();
        var entries = new WorkspaceRevisionClosureEntry[reader.Count(0)];
        for (int i = 0; i < entries.Length; i++)
        {
            string path = reader.String(), kind = reader.String(), sha = reader.String(); long length = reader.Long(); int artifact = reader.Int();
            Require(artifact >= 0 && artifact < artifacts.Length, WorkspaceRevisionFailureCodes.ArtifactReference);
            entries[i] = new WorkspaceRevisionClosureEntry(path, kind, sha, length, artifacts[artifact], reader.Int());
        }
        reader.End();
        var closure = new WorkspaceRevisionExactClosure(root, input, entries, artifacts);
        return Canonical(bytes, closure, WriteExactClosure(closure));
    }

    private static byte[] WriteRoot(WorkspaceRevisionRoot root)
    {
        root.Validate();
        var writer = new Writer(WorkspaceRevisionContract.RootCanonicalDomain);
        writer.String(root.SchemaDiscriminator); writer.String(root.TenantId); writer.String(root.WorkspaceId); writer.String(root.RevisionId);
        writer.String(root.ReleaseId); writer.String(root.ProjectionContractId); writer.Long(root.CreatedAt.ToUnixTimeMilliseconds());
        writer.Long(root.NotAfter?.ToUnixTimeMilliseconds() ?? -1); writer.Descriptor(root.CatalogRoot);
        var a = root.Aggregates;
        foreach (long value in new[] { a.LogicalFileCount, a.ExpandedBytes, a.CatalogArtifactCount, a.CatalogStoredBytes, a.ContentPackCount, a.ContentPackStoredBytes, a.StandaloneBlobCount, a.StandaloneBlobStoredBytes })
            writer.Long(value);
        return writer.ToArray();
    }

    private static WorkspaceRevisionRoot ReadRoot(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.RootCanonicalDomain);
        string schema = reader.String(), tenant = reader.String(), workspace = reader.String(), revision = reader.String(), release = reader.String(), projection = reader.String();
        var created = DateTimeOffset.FromUnixTimeMilliseconds(reader.Long());
        long notAfter = reader.Long();
        var catalog = reader.Descriptor();
        var root = new WorkspaceRevisionRoot(schema, tenant, workspace, revision, release, projection, created,
            notAfter == -1 ? null : DateTimeOffset.FromUnixTimeMilliseconds(notAfter), catalog,
            new WorkspaceRevisionAggregateFacts(reader.Long(), reader.Long(), reader.Long(), reader.Long(), reader.Long(), reader.Long(), reader.Long(), reader.Long()));
        reader.End();
        return Canonical(bytes, root, WriteRoot(root));
    }

    /// <summary>Rejects bytes that parse but are not exactly what the writer produces for the value.</summary>
    private static T Canonical<T>(ReadOnlySpan<byte> bytes, T value, byte[] canonical)
    {
        Require(bytes.SequenceEqual(canonical), WorkspaceRevisionFailureCodes.Schema);
        return value;
    }

    private static void Require(bool condition, string code)
    {
        if (!condition) throw new WorkspaceRevisionContractException(code, "A workspace-revision structure is not canonical.");
    }

    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();
        public Writer(string domain) => String(domain);
        public void Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); _stream.Write(b); }
        public void Long(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, value); _stream.Write(b); }
        public void Bytes(ReadOnlySpan<byte> value) { Int(value.Length); _stream.Write(value); }
        public void String(string value) => Bytes(Encoding.UTF8.GetBytes(value ?? throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "A required string is missing.")));
        public void Descriptor(WorkspaceRevisionArtifactDescriptor value) { value.Validate(); _stream.WriteByte((byte)value.Kind); String(value.Sha256); Long(value.StoredLength); Long(value.LogicalFileCount); }
        public byte[] ToArray() => _stream.ToArray();
    }

    private ref struct Reader
    {
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);
        private ReadOnlySpan<byte> _rest;
        public Reader(ReadOnlySpan<byte> bytes, string domain)
        {
            _rest = bytes;
            if (String() != domain) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Domain, "The bytes belong to another structure.");
        }
        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > _rest.Length) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Truncated, "The structure is truncated.");
            var taken = _rest[..count]; _rest = _rest[count..]; return taken;
        }
        public int Int() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
        public long Long() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
        public int Count(int minimum) { int count = Int(); if (count < minimum || count > _rest.Length) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Count, "A count is out of range."); return count; }
        public byte[] Bytes() => Take(Int()).ToArray();
        public string String()
        {
            try { return StrictUtf8.GetString(Take(Int())); }
            catch (DecoderFallbackException exception) { throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Utf8, "Text must be valid UTF-8.", exception); }
        }
        public WorkspaceRevisionArtifactDescriptor Descriptor() => new((WorkspaceRevisionArtifactKind)Take(1)[0], String(), Long(), Long());
        public void End() { if (!_rest.IsEmpty) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.TrailingBytes, "The structure has trailing bytes."); }
    }
}
