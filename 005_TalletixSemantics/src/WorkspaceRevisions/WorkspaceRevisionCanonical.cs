/*
 * Converts each revision structure (content packs, catalog leaves and indexes, roots, signed root
 * envelopes and exact closures) to and from bytes. Writer appends fields in a fixed order and
 * enforces a per-structure size cap. Reader consumes a span from the front and range-checks each
 * count, string and time. Every public reader parses, requires that no bytes remain, then writes
 * the parsed value again and demands identical bytes. That round trip also runs all of the
 * writer's validation. Root digests and signing hashes are computed over the canonical root bytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// The one canonical byte form of every revision structure. Integers are big-endian, strings are a
/// 32-bit byte length then strict UTF-8, digests are 32 raw bytes, and each structure opens with
/// its own domain string. Readers accept only bytes that the writer would produce again.
/// </summary>
public static class WorkspaceRevisionCanonical
{
    /// <summary>
    /// With throwOnInvalidBytes set to true, decoding rejects malformed UTF-8 and encoding rejects
    /// unpaired surrogates. Because no BOM is emitted, a string's bytes are exactly its text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The digest and length are taken from the bytes themselves, so the descriptor matches them by
    /// construction. Validate still rejects empty input, since StoredLength must be at least 1.
    /// </summary>
    public static WorkspaceRevisionArtifactDescriptor CreateArtifactDescriptor(WorkspaceRevisionArtifactKind kind, ReadOnlySpan<byte> bytes, long logicalFileCount)
    {
        var descriptor = new WorkspaceRevisionArtifactDescriptor(kind, WorkspaceRevisionHash.Sha256(bytes), bytes.Length, logicalFileCount);
        descriptor.Validate();
        return descriptor;
    }

    public static void VerifyArtifact(WorkspaceRevisionArtifactDescriptor descriptor, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        descriptor.Validate();
        // The length comparison runs first, so a length mismatch fails without hashing.
        if (bytes.Length != descriptor.StoredLength || WorkspaceRevisionHash.Sha256(bytes) != descriptor.Sha256)
            throw Fail(WorkspaceRevisionFailureCodes.ArtifactReference, "Artifact bytes do not match their descriptor.");
    }

    public static byte[] WriteContentPack(WorkspaceRevisionContentPack pack)
    {
        // A null pack or a null entry list fails the pattern match and is reported as a count
        // failure, the same as zero entries or too many.
        if (pack?.Entries is not { Count: > 0 and <= WorkspaceRevisionSafetyLimits.MaximumContentPackEntries })
            throw Fail(WorkspaceRevisionFailureCodes.Count, "A content pack entry count is invalid.");
        var writer = new Writer(WorkspaceRevisionContract.ContentPackCanonicalDomain);
        writer.Int32(pack.Entries.Count);
        foreach (WorkspaceRevisionPackEntry entry in pack.Entries)
        {
            WorkspaceRevisionPortablePath.RequireCanonical(entry.Path);
            // Each entry's stated digest must equal the hash of its content. Because the read path
            // rewrites the pack, a tampered entry is also caught when reading.
            if (WorkspaceRevisionHash.Sha256(entry.Content.Span) != WorkspaceRevisionHash.RequireSha256(entry.ContentSha256))
                throw Fail(WorkspaceRevisionFailureCodes.PackContent, "A pack entry does not match its digest.");
            // The per-entry layout is path, 32-byte digest, content length, then the raw content.
            writer.String(entry.Path); writer.Sha(entry.ContentSha256); writer.Int32(entry.Content.Length); writer.Bytes(entry.Content.Span);
        }
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumContentPackBytes);
    }

    public static WorkspaceRevisionContentPack ReadContentPack(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.ContentPackCanonicalDomain);
        int count = reader.Count(WorkspaceRevisionSafetyLimits.MaximumContentPackEntries);
        var entries = new WorkspaceRevisionPackEntry[count];
        for (int i = 0; i < count; i++)
        {
            // A minimum of 0 lets an entry hold empty content. The length is read before the
            // content it sizes.
            string path = reader.String(); string sha = reader.Sha(); int length = reader.Count(int.MaxValue, 0);
            entries[i] = new WorkspaceRevisionPackEntry(path, sha, reader.Bytes(length));
        }
        return Canonical(bytes, reader, new WorkspaceRevisionContentPack(entries), WriteContentPack);
    }

    public static byte[] WriteCatalogLeaf(WorkspaceRevisionCatalogLeaf leaf)
    {
        // A null leaf, a null record list, or a record count outside 1 to the per-leaf maximum is
        // rejected.
        if (leaf?.Records is not { Count: > 0 and <= WorkspaceRevisionSafetyLimits.MaximumCatalogRecordsPerLeaf })
            throw Fail(WorkspaceRevisionFailureCodes.Count, "A catalog leaf record count is invalid.");
        // Record paths must be in canonical order before anything is written.
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(leaf.Records.Select(static record => record.Path));
        var writer = new Writer(WorkspaceRevisionContract.CatalogLeafCanonicalDomain);
        writer.Int32(leaf.Records.Count);
        foreach (WorkspaceRevisionCatalogRecord record in leaf.Records)
        {
            record.Validate();
            writer.String(record.Path); writer.String(record.DeployableKind); writer.Sha(record.ContentSha256); writer.Int64(record.ContentLength);
            writer.Descriptor(record.ContentArtifact); writer.Int32(record.PackEntryIndex); writer.Edges(record.Dependencies);
        }
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumCatalogArtifactBytes);
    }

    public static WorkspaceRevisionCatalogLeaf ReadCatalogLeaf(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.CatalogLeafCanonicalDomain);
        var records = new WorkspaceRevisionCatalogRecord[reader.Count(WorkspaceRevisionSafetyLimits.MaximumCatalogRecordsPerLeaf)];
        for (int i = 0; i < records.Length; i++)
            records[i] = new WorkspaceRevisionCatalogRecord(reader.String(), reader.String(), reader.Sha(), reader.Int64(),
                reader.Descriptor(), reader.Count(int.MaxValue, -1), reader.Edges());
        return Canonical(bytes, reader, new WorkspaceRevisionCatalogLeaf(records), WriteCatalogLeaf);
    }

    public static byte[] WriteCatalogIndex(WorkspaceRevisionCatalogIndex index)
    {
        if (index?.Children is not { Count: > 0 and <= WorkspaceRevisionSafetyLimits.MaximumCatalogChildrenPerIndex })
            throw Fail(WorkspaceRevisionFailureCodes.Count, "A catalog index child count is invalid.");
        var writer = new Writer(WorkspaceRevisionContract.CatalogIndexCanonicalDomain);
        writer.Int32(index.Children.Count);
        // next is the logical index the following child must start at, and previous is the last
        // path of the prior child.
        long next = 0; string? previous = null;
        foreach (WorkspaceRevisionCatalogChild child in index.Children)
        {
            child.Artifact.Validate();
            WorkspaceRevisionPortablePath.RequireCanonical(child.FirstPath); WorkspaceRevisionPortablePath.RequireCanonical(child.LastPath);
            if (child.Artifact.Kind is not (WorkspaceRevisionArtifactKind.CatalogLeaf or WorkspaceRevisionArtifactKind.CatalogIndex))
                throw Fail(WorkspaceRevisionFailureCodes.ArtifactKind, "A catalog child must be a leaf or an index.");
            // Children tile the logical file range without gaps and their path ranges ascend.
            if (child.FirstLogicalIndex != next) throw Fail(WorkspaceRevisionFailureCodes.CatalogGap, "Catalog children leave a gap.");
            // For example, if the first child starts at index 0 and spans 3 files, the second must
            // start at 3. Its FirstPath must also sort strictly after the first child's LastPath,
            // and no child's range may run backwards.
            if (string.CompareOrdinal(child.FirstPath, child.LastPath) > 0 || previous is not null && string.CompareOrdinal(previous, child.FirstPath) >= 0)
                throw Fail(WorkspaceRevisionFailureCodes.CatalogRange, "Catalog child ranges are out of order.");
            // The checked addition throws OverflowException instead of wrapping if the logical
            // counts sum past long.MaxValue.
            next = checked(next + child.Artifact.LogicalFileCount); previous = child.LastPath;
            writer.Int64(child.FirstLogicalIndex); writer.String(child.FirstPath); writer.String(child.LastPath); writer.Descriptor(child.Artifact);
        }
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumCatalogArtifactBytes);
    }

    public static WorkspaceRevisionCatalogIndex ReadCatalogIndex(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.CatalogIndexCanonicalDomain);
        var children = new WorkspaceRevisionCatalogChild[reader.Count(WorkspaceRevisionSafetyLimits.MaximumCatalogChildrenPerIndex)];
        for (int i = 0; i < children.Length; i++)
            children[i] = new WorkspaceRevisionCatalogChild(reader.Int64(), reader.String(), reader.String(), reader.Descriptor());
        return Canonical(bytes, reader, new WorkspaceRevisionCatalogIndex(children), WriteCatalogIndex);
    }

    public static byte[] WriteRoot(WorkspaceRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        root.Validate();
        var writer = new Writer(WorkspaceRevisionContract.RootCanonicalDomain);
        writer.String(root.Schema); writer.String(root.TenantId); writer.String(root.WorkspaceId); writer.String(root.RevisionId);
        // Times are stored as UTC ticks. An absent NotAfter is written as -1, which ReadRoot maps
        // back to null.
        writer.String(root.ReleaseId); writer.String(root.ProjectionContractId); writer.Int64(root.CreatedAt.UtcTicks);
        writer.Int64(root.NotAfter?.UtcTicks ?? -1); writer.Descriptor(root.CatalogRoot);
        WorkspaceRevisionAggregateFacts a = root.Aggregates;
        // The eight aggregate counts are written in this fixed order, and ReadRoot reads them back
        // in the same order.
        foreach (long value in new[] { a.LogicalFileCount, a.ExpandedBytes, a.CatalogArtifactCount, a.CatalogStoredBytes, a.ContentPackCount, a.ContentPackStoredBytes, a.StandaloneBlobCount, a.StandaloneBlobStoredBytes })
            writer.Int64(value);
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumRootEnvelopeBytes);
    }

    /// <summary>
    /// This has no canonical check of its own. ReadRootEnvelope ends the nested reader and then
    /// rewrites the whole envelope, which covers the root bytes too.
    /// </summary>
    private static WorkspaceRevisionRoot ReadRoot(ref Reader reader)
    {
        string schema = reader.String(), tenant = reader.String(), workspace = reader.String(), revision = reader.String(), release = reader.String(), projection = reader.String();
        // Tick counts outside 0 to DateTime.MaxValue.Ticks become an Overflow failure instead of
        // the ArgumentOutOfRangeException that DateTimeOffset would throw.
        var created = new DateTimeOffset(reader.Ticks(), TimeSpan.Zero);
        long notAfter = reader.Int64();
        WorkspaceRevisionArtifactDescriptor catalog = reader.Descriptor();
        var aggregates = new WorkspaceRevisionAggregateFacts(reader.Int64(), reader.Int64(), reader.Int64(), reader.Int64(), reader.Int64(), reader.Int64(), reader.Int64(), reader.Int64());
        // Only -1 means "no end". Any other out-of-range value, such as -2, throws Overflow.
        DateTimeOffset? end = notAfter == -1 ? null : new DateTimeOffset(notAfter is >= 0 and <= 3155378975999999999 ? notAfter : throw Fail(WorkspaceRevisionFailureCodes.Overflow, "A time is out of range."), TimeSpan.Zero);
        return new WorkspaceRevisionRoot(schema, tenant, workspace, revision, release, projection, created, end, catalog, aggregates);
    }

    /// <summary>
    /// The digest covers the root domain string plus all fields, so it identifies exactly one
    /// canonical root.
    /// </summary>
    public static string ComputeRootSha256(WorkspaceRevisionRoot root) => WorkspaceRevisionHash.Sha256(WriteRoot(root));

    /// <summary>The SHA-256 of the signing domain followed by the canonical root: what the key signs.</summary>
    public static byte[] ComputeRootSigningHash(WorkspaceRevisionRoot root)
    {
        // The signing domain string comes before the root bytes, so the signed hash is never equal
        // to ComputeRootSha256 of the same root.
        var writer = new Writer(WorkspaceRevisionContract.RootSigningDomain);
        writer.Bytes(WriteRoot(root));
        return SHA256.HashData(writer.Finish(int.MaxValue));
    }

    public static void VerifyRootSignature(WorkspaceRevisionRootEnvelope envelope, ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(envelope); ArgumentNullException.ThrowIfNull(key);
        envelope.Validate();
        // IEEE P1363 format means the signature is r and s concatenated at fixed width, not DER.
        // Envelope validation runs before any hashing.
        if (!key.VerifyHash(ComputeRootSigningHash(envelope.Root), envelope.Signature.Signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw Fail(WorkspaceRevisionFailureCodes.SignatureInvalid, "The revision root signature does not verify.");
    }

    public static byte[] WriteRootEnvelope(WorkspaceRevisionRootEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        envelope.Validate();
        var writer = new Writer(WorkspaceRevisionContract.RootEnvelopeCanonicalDomain);
        byte[] root = WriteRoot(envelope.Root);
        // The root is length-prefixed so the reader can hand exactly that slice to a separate
        // Reader that checks the root's domain.
        writer.Int32(root.Length); writer.Bytes(root);
        writer.String(envelope.Signature.KeyId); writer.String(envelope.Signature.Algorithm); writer.Sha(envelope.Signature.RootSha256);
        writer.Int32(envelope.Signature.Signature.Length); writer.Bytes(envelope.Signature.Signature);
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumRootEnvelopeBytes);
    }

    public static WorkspaceRevisionRootEnvelope ReadRootEnvelope(ReadOnlySpan<byte> bytes)
    {
        // Oversized input is rejected before any parsing starts.
        if (bytes.Length > WorkspaceRevisionSafetyLimits.MaximumRootEnvelopeBytes) throw Fail(WorkspaceRevisionFailureCodes.Length, "A root envelope is too large.");
        var reader = new Reader(bytes, WorkspaceRevisionContract.RootEnvelopeCanonicalDomain);
        int rootLength = reader.Count(WorkspaceRevisionSafetyLimits.MaximumRootEnvelopeBytes);
        var rootReader = new Reader(reader.Bytes(rootLength), WorkspaceRevisionContract.RootCanonicalDomain);
        WorkspaceRevisionRoot root = ReadRoot(ref rootReader);
        // The root must use up its slice exactly. Leftover bytes inside it fail as TrailingBytes.
        rootReader.End();
        // The signature must be 1 to 512 bytes long.
        var signature = new WorkspaceRevisionRootSignature(reader.String(), reader.String(), reader.Sha(), reader.Bytes(reader.Count(512)));
        // Rewriting the envelope also runs envelope.Validate and WriteRoot's checks on the parsed
        // values.
        return Canonical(bytes, reader, new WorkspaceRevisionRootEnvelope(root, signature), WriteRootEnvelope);
    }

    public static WorkspaceRevisionRootEnvelope ReadRootEnvelope(byte[] bytes) => ReadRootEnvelope(bytes.AsSpan());

    public static byte[] WriteExactClosure(WorkspaceRevisionExactClosure closure)
    {
        ArgumentNullException.ThrowIfNull(closure);
        closure.Validate();
        var writer = new Writer(WorkspaceRevisionContract.ExactClosureCanonicalDomain);
        // The layout is the root digest, the work input digest, the artifact descriptors, then the
        // file entries.
        writer.Sha(closure.RevisionRootSha256); writer.Sha(closure.WorkInputSha256);
        writer.Int32(closure.Artifacts.Count);
        foreach (WorkspaceRevisionArtifactDescriptor artifact in closure.Artifacts) writer.Descriptor(artifact);
        writer.Int32(closure.Entries.Count);
        foreach (WorkspaceRevisionClosureEntry entry in closure.Entries)
        {
            writer.String(entry.Path); writer.String(entry.DeployableKind); writer.Sha(entry.ContentSha256); writer.Int64(entry.ContentLength);
            writer.Descriptor(entry.ContentArtifact); writer.Int32(entry.PackEntryIndex); writer.Edges(entry.Dependencies);
        }
        return writer.Finish(WorkspaceRevisionSafetyLimits.MaximumClosureCanonicalBytes);
    }

    public static WorkspaceRevisionExactClosure ReadExactClosure(ReadOnlySpan<byte> bytes)
    {
        var reader = new Reader(bytes, WorkspaceRevisionContract.ExactClosureCanonicalDomain);
        string root = reader.Sha(), work = reader.Sha();
        var artifacts = new WorkspaceRevisionArtifactDescriptor[reader.Count(WorkspaceRevisionSafetyLimits.MaximumClosureArtifactReferences)];
        for (int i = 0; i < artifacts.Length; i++) artifacts[i] = reader.Descriptor();
        // The entry count is limited to 1 through the closure file maximum.
        var entries = new WorkspaceRevisionClosureEntry[reader.Count(WorkspaceRevisionSafetyLimits.MaximumClosureFiles)];
        for (int i = 0; i < entries.Length; i++)
            entries[i] = new WorkspaceRevisionClosureEntry(reader.String(), reader.String(), reader.Sha(), reader.Int64(), reader.Descriptor(), reader.Count(int.MaxValue, -1), reader.Edges());
        // The constructor takes entries before artifacts, even though the bytes store artifacts
        // first.
        return Canonical(bytes, reader, new WorkspaceRevisionExactClosure(root, work, entries, artifacts), WriteExactClosure);
    }

    public static WorkspaceRevisionExactClosure ReadExactClosure(byte[] bytes) => ReadExactClosure(bytes.AsSpan());

    /// <summary>Parsed values are accepted only when writing them again gives the very same bytes.</summary>
    private static T Canonical<T>(ReadOnlySpan<byte> bytes, Reader reader, T value, Func<T, byte[]> write)
    {
        // Ending the reader first means leftover bytes are reported as TrailingBytes, not as a
        // Schema mismatch.
        reader.End();
        // Values that parse but break a writer rule, such as unordered leaf paths, throw during
        // the rewrite. Any other encoding that differs from the writer's output fails here as
        // Schema.
        if (!bytes.SequenceEqual(write(value))) throw Fail(WorkspaceRevisionFailureCodes.Schema, "Bytes are not in canonical form.");
        return value;
    }

    private static WorkspaceRevisionContractException Fail(string code, string message) => new(code, message);

    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();
        /// <summary>
        /// Every structure starts with its domain string, so bytes of one kind cannot be read as
        /// another.
        /// </summary>
        public Writer(string domain) => String(domain);
        public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); _stream.Write(b); }
        public void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, value); _stream.Write(b); }
        public void Bytes(ReadOnlySpan<byte> value) => _stream.Write(value);
        public void String(string value) { byte[] b = StrictUtf8.GetBytes(value); Int32(b.Length); Bytes(b); }
        /// <summary>
        /// The hex digest is checked by RequireSha256 and then stored as 32 raw bytes.
        /// </summary>
        public void Sha(string value) => Bytes(Convert.FromHexString(WorkspaceRevisionHash.RequireSha256(value)));
        public void Descriptor(WorkspaceRevisionArtifactDescriptor value)
        {
            value.Validate();
            // A descriptor always takes 49 bytes: 1 kind byte, a 32-byte digest, and two 8-byte
            // integers.
            _stream.WriteByte((byte)value.Kind); Sha(value.Sha256); Int64(value.StoredLength); Int64(value.LogicalFileCount);
        }
        public void Edges(IReadOnlyList<WorkspaceRevisionDependencyReference>? edges)
        {
            // A null list is written as count -1 so that it reads back as null, not as empty.
            Int32(edges?.Count ?? -1);
            // A null GeneratedBinding is written as an empty string. The reader turns an empty
            // string back into null.
            foreach (WorkspaceRevisionDependencyReference edge in edges ?? []) { String(edge.Path); String(edge.Mode); String(edge.GeneratedBinding ?? ""); }
        }
        public byte[] Finish(int maximum)
        {
            // The cap applies to the finished structure as a whole, including the domain string.
            if (_stream.Length > maximum) throw Fail(WorkspaceRevisionFailureCodes.Length, "A canonical structure exceeds its size limit.");
            return _stream.ToArray();
        }
    }

    private ref struct Reader
    {
        private ReadOnlySpan<byte> _rest;
        public Reader(ReadOnlySpan<byte> bytes, string domain)
        {
            _rest = bytes;
            // The domain string is read and compared before any field, so the wrong kind of
            // structure fails as Domain.
            if (String() != domain) throw Fail(WorkspaceRevisionFailureCodes.Domain, "Bytes belong to another canonical domain.");
        }
        private ReadOnlySpan<byte> Take(int count)
        {
            // A negative count, or one longer than the remaining bytes, fails as Truncated instead
            // of throwing from the span slice.
            if (count < 0 || count > _rest.Length) throw Fail(WorkspaceRevisionFailureCodes.Truncated, "Canonical bytes are truncated.");
            ReadOnlySpan<byte> value = _rest[..count]; _rest = _rest[count..]; return value;
        }
        public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
        public long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
        public long Ticks() { long value = Int64(); return value is >= 0 and <= 3155378975999999999 ? value : throw Fail(WorkspaceRevisionFailureCodes.Overflow, "A time is out of range."); }
        /// <summary>
        /// The default minimum of 1 makes a zero count invalid unless a caller passes a lower
        /// minimum.
        /// </summary>
        public int Count(int maximum, int minimum = 1)
        {
            int value = Int32();
            return value >= minimum && value <= maximum ? value : throw Fail(WorkspaceRevisionFailureCodes.Count, "A canonical count is out of range.");
        }
        public byte[] Bytes(int count) => Take(count).ToArray();
        public string String()
        {
            int length = Int32();
            // This cap applies to every string, including domain strings and identifiers, not only
            // to paths.
            if (length is < 0 or > WorkspaceRevisionSafetyLimits.MaximumPathUtf8Bytes * 4) throw Fail(WorkspaceRevisionFailureCodes.StringLength, "A canonical string is too long.");
            try { return StrictUtf8.GetString(Take(length)); }
            catch (DecoderFallbackException exception) { throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Utf8, "Text must be valid UTF-8.", exception); }
        }
        /// <summary>
        /// Digests come out as lowercase hex, which the writer turns back into the same 32 bytes.
        /// </summary>
        public string Sha() => Convert.ToHexStringLower(Take(32));
        public WorkspaceRevisionArtifactDescriptor Descriptor() =>
            new((WorkspaceRevisionArtifactKind)Take(1)[0], Sha(), Int64(), Int64());
        public IReadOnlyList<WorkspaceRevisionDependencyReference>? Edges()
        {
            int count = Int32();
            // -1 marks a null list. Other negative counts, and counts above the per-record
            // dependency maximum, fail below.
            if (count == -1) return null;
            if (count < 0 || count > WorkspaceRevisionSafetyLimits.MaximumDependenciesPerCatalogRecord) throw Fail(WorkspaceRevisionFailureCodes.Count, "Too many dependencies.");
            var edges = new WorkspaceRevisionDependencyReference[count];
            for (int i = 0; i < count; i++)
            {
                string path = String(), mode = String(), binding = String();
                edges[i] = new WorkspaceRevisionDependencyReference(path, mode, binding.Length == 0 ? null : binding);
            }
            return edges;
        }
        public void End()
        {
            // Required after every structure, so appended bytes are never silently ignored.
            if (!_rest.IsEmpty) throw Fail(WorkspaceRevisionFailureCodes.TrailingBytes, "Canonical bytes have trailing data.");
        }
    }
}
