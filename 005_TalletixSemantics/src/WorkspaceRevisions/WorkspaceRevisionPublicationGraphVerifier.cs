/*
 * Maps artifact kinds to stored media types and route tokens, recognises publication states, and
 * verifies a published revision by walking its catalog graph from the root. The walk fetches each
 * artifact through a caller-supplied resolver and checks its bytes against the descriptor. It
 * descends through indexes into leaves and checks every record's content by digest and length,
 * opening content packs by entry index. The counts and stored bytes gathered during the walk form
 * aggregate facts that must equal the root's signed aggregates. The result carries the computed
 * root digest and those totals.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Media types and route tokens under which revision artifacts are stored and uploaded.</summary>
public static class WorkspaceRevisionArtifactStorageContract
{
    public static string MediaType(WorkspaceRevisionArtifactKind kind) => kind switch
    {
        WorkspaceRevisionArtifactKind.CatalogLeaf => WorkspaceRevisionContract.CatalogLeafMediaType,
        WorkspaceRevisionArtifactKind.CatalogIndex => WorkspaceRevisionContract.CatalogIndexMediaType,
        WorkspaceRevisionArtifactKind.ContentPack => WorkspaceRevisionContract.ContentPackMediaType,
        WorkspaceRevisionArtifactKind.StandaloneBlob => WorkspaceRevisionContract.StandaloneBlobMediaType,
        _ => throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "An artifact kind is invalid.")
    };

    public static string KindToken(WorkspaceRevisionArtifactKind kind) => kind switch
    {
        WorkspaceRevisionArtifactKind.CatalogLeaf => "catalog-leaf",
        WorkspaceRevisionArtifactKind.CatalogIndex => "catalog-index",
        WorkspaceRevisionArtifactKind.ContentPack => "content-pack",
        WorkspaceRevisionArtifactKind.StandaloneBlob => "standalone-blob",
        _ => throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "An artifact kind is invalid.")
    };
}

/// <summary>Publication lifecycle states a server may report.</summary>
public static class WorkspaceRevisionPublicationStates
{
    /// <summary>
    /// Matching is exact and case-sensitive; null is never known.
    /// </summary>
    public static bool IsKnown(string? state) => state is "staged" or "committed" or "eligible" or "released" or "abandoned";
}

/// <summary>What a full graph walk proved about a revision: logical files, expanded bytes and the stored artifacts.</summary>
public sealed record WorkspaceRevisionPublicationVerification(
    string RootSha256,
    long LogicalFileCount,
    long ExpandedBytes,
    long StoredBytes,
    long CatalogArtifactCount,
    long ContentPackCount,
    long StandaloneBlobCount);

/// <summary>A server's answer about one publication.</summary>
public sealed record WorkspaceRevisionPublicationReceipt(
    Talletix.Semantics.Catalog.WorkspaceRevisionKey Key,
    string RootSha256,
    string State,
    long EligibilityRevision,
    long LogicalFileCount,
    long ExpandedBytes,
    long StoredBytes,
    long ArtifactCount);

/// <summary>
/// Walks every artifact a root reaches, checks each against its descriptor and structure, and
/// checks the totals against the root's signed aggregates.
/// </summary>
public static class WorkspaceRevisionPublicationGraphVerifier
{
    /// <summary>
    /// The synchronous form wraps the resolver so it completes at once, then blocks on the async
    /// walk.
    /// </summary>
    public static WorkspaceRevisionPublicationVerification Verify(WorkspaceRevisionRoot root, WorkspaceRevisionArtifactResolver resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        return VerifyAsync(root, (descriptor, _) => ValueTask.FromResult(resolve(descriptor))).AsTask().GetAwaiter().GetResult();
    }

    public static async ValueTask<WorkspaceRevisionPublicationVerification> VerifyAsync(WorkspaceRevisionRoot root,
        WorkspaceRevisionArtifactAsyncResolver resolve, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root); ArgumentNullException.ThrowIfNull(resolve);
        // The root is validated before any artifact is resolved, so a malformed root fails without
        // fetching anything.
        root.Validate();
        // This state is shared by the local functions below: the descriptors already counted, the
        // running totals, and the last record path seen across all leaves.
        var seen = new HashSet<WorkspaceRevisionArtifactDescriptor>();
        long catalogs = 0, catalogBytes = 0, packs = 0, packBytes = 0, blobs = 0, blobBytes = 0, files = 0, expanded = 0;
        string? lastPath = null;
        await WalkAsync(root.CatalogRoot, 0).ConfigureAwait(false);
        // Record equality covers all eight fields, so any difference in file count, expanded
        // bytes, artifact counts or stored bytes fails.
        var facts = new WorkspaceRevisionAggregateFacts(files, expanded, catalogs, catalogBytes, packs, packBytes, blobs, blobBytes);
        if (facts != root.Aggregates) throw Fail(WorkspaceRevisionFailureCodes.RootAggregate, "The artifact graph does not match the signed aggregates.");
        // The stored byte total is the sum of the three stored-byte figures, computed with an
        // overflow check.
        return new WorkspaceRevisionPublicationVerification(WorkspaceRevisionCanonical.ComputeRootSha256(root), files, expanded, facts.StoredBytes, catalogs, packs, blobs);

        async ValueTask<ReadOnlyMemory<byte>> ResolveAsync(WorkspaceRevisionArtifactDescriptor descriptor)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadOnlyMemory<byte> bytes = await resolve(descriptor, cancellationToken).ConfigureAwait(false);
            // Every artifact, including a repeat, is verified against its descriptor before use;
            // only the counting below is deduplicated.
            WorkspaceRevisionCanonical.VerifyArtifact(descriptor, bytes.Span);
            // Content-addressed artifacts are counted once however often the graph reaches them.
            if (seen.Add(descriptor))
                switch (descriptor.Kind)
                {
                    case WorkspaceRevisionArtifactKind.CatalogLeaf or WorkspaceRevisionArtifactKind.CatalogIndex: catalogs++; catalogBytes += descriptor.StoredLength; break;
                    case WorkspaceRevisionArtifactKind.ContentPack: packs++; packBytes += descriptor.StoredLength; break;
                    // The default branch counts standalone blobs, the only remaining kind a
                    // catalog record accepts as content.
                    default: blobs++; blobBytes += descriptor.StoredLength; break;
                }
            return bytes;
        }

        async ValueTask WalkAsync(WorkspaceRevisionArtifactDescriptor descriptor, int level)
        {
            // Levels count from 0 at the root. With a limit of 3, for example, levels 0 through 3
            // are walked and a child at level 4 fails.
            if (level > WorkspaceRevisionSafetyLimits.MaximumCatalogIndexLevels) throw Fail(WorkspaceRevisionFailureCodes.CatalogDepth, "The catalog is too deep.");
            ReadOnlyMemory<byte> bytes = await ResolveAsync(descriptor).ConfigureAwait(false);
            if (descriptor.Kind == WorkspaceRevisionArtifactKind.CatalogIndex)
            {
                // Children are walked depth-first in stored order, which lets the lastPath check
                // span every leaf in sequence.
                foreach (WorkspaceRevisionCatalogChild child in WorkspaceRevisionCanonical.ReadCatalogIndex(bytes.Span).Children)
                    await WalkAsync(child.Artifact, level + 1).ConfigureAwait(false);
                return;
            }
            // A catalog child must be an index or a leaf; anything else fails.
            if (descriptor.Kind != WorkspaceRevisionArtifactKind.CatalogLeaf) throw Fail(WorkspaceRevisionFailureCodes.ArtifactKind, "A catalog reference has an invalid kind.");
            WorkspaceRevisionCatalogLeaf leaf = WorkspaceRevisionCanonical.ReadCatalogLeaf(bytes.Span);
            // A leaf must hold exactly as many records as its descriptor claims.
            if (leaf.Records.Count != descriptor.LogicalFileCount) throw Fail(WorkspaceRevisionFailureCodes.CatalogAggregate, "A leaf's record count does not match its descriptor.");
            foreach (WorkspaceRevisionCatalogRecord record in leaf.Records)
            {
                // Paths ascend across the whole catalog, not only within a leaf.
                if (lastPath is not null && string.CompareOrdinal(lastPath, record.Path) >= 0) throw Fail(WorkspaceRevisionFailureCodes.PathOrder, "Catalog paths are out of order.");
                lastPath = record.Path;
                // Content goes through ResolveAsync, so a pack shared by many records is verified
                // each time but counted once.
                ReadOnlyMemory<byte> content = await ResolveAsync(record.ContentArtifact).ConfigureAwait(false);
                if (record.ContentArtifact.Kind == WorkspaceRevisionArtifactKind.ContentPack)
                {
                    WorkspaceRevisionContentPack pack = WorkspaceRevisionCanonical.ReadContentPack(content.Span);
                    // An index equal to or past the entry count fails; for a pack of 4 entries,
                    // only indexes 0 to 3 pass.
                    if (record.PackEntryIndex >= pack.Entries.Count) throw Fail(WorkspaceRevisionFailureCodes.PackReference, "A pack entry index is out of range.");
                    content = pack.Entries[record.PackEntryIndex].Content;
                    // The entry must also carry the record's own path, so one pack entry cannot be
                    // served under another file's name.
                    if (pack.Entries[record.PackEntryIndex].Path != record.Path) throw Fail(WorkspaceRevisionFailureCodes.PackReference, "A pack entry names another path.");
                }
                // For pack members, length and digest are checked against the entry bytes; for
                // standalone blobs, they are checked against the whole artifact.
                if (content.Length != record.ContentLength || WorkspaceRevisionHash.Sha256(content.Span) != record.ContentSha256)
                    throw Fail(WorkspaceRevisionFailureCodes.PackContent, "File content does not match its catalog record.");
                // Checked addition throws on overflow instead of producing a wrapped total.
                files++; expanded = checked(expanded + record.ContentLength);
            }
        }
    }

    private static WorkspaceRevisionContractException Fail(string code, string message) => new(code, message);
}
