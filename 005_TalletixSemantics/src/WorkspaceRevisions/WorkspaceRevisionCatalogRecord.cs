namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One signed dependency edge of a catalog record: "static", "catalog-member" or a generated binding.</summary>
public sealed record WorkspaceRevisionDependencyReference(string Path, string Mode, string? GeneratedBinding = null);

/// <summary>
/// One logical workspace file in the signed catalog: its content digest and length, the artifact
/// holding the bytes and, for a content pack, the entry index inside it.
/// </summary>
public sealed record WorkspaceRevisionCatalogRecord(
    string Path,
    string DeployableKind,
    string ContentSha256,
    long ContentLength,
    WorkspaceRevisionArtifactDescriptor ContentArtifact,
    int PackEntryIndex,
    IReadOnlyList<WorkspaceRevisionDependencyReference>? Dependencies = null)
{
    public void Validate()
    {
        WorkspaceRevisionPortablePath.RequireCanonical(Path);
        WorkspaceRevisionText.RequireIdentity(DeployableKind, WorkspaceRevisionSafetyLimits.MaximumKindUtf8Bytes);
        WorkspaceRevisionHash.RequireSha256(ContentSha256);
        if (ContentLength < 0) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Length, "A content length is negative.");
        ArgumentNullException.ThrowIfNull(ContentArtifact);
        ContentArtifact.Validate();
        // Pack members name their entry; raw content is the whole artifact and has index -1.
        if (ContentArtifact.Kind is not (WorkspaceRevisionArtifactKind.ContentPack or WorkspaceRevisionArtifactKind.StandaloneBlob))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "A catalog record must reference content.");
        if (ContentArtifact.Kind == WorkspaceRevisionArtifactKind.StandaloneBlob ? PackEntryIndex != -1 : PackEntryIndex < 0)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.PackReference, "A pack entry index is invalid.");
        if (Dependencies is { } edges)
        {
            if (edges.Count > WorkspaceRevisionSafetyLimits.MaximumDependenciesPerCatalogRecord)
                throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Count, "A catalog record has too many dependencies.");
            foreach (WorkspaceRevisionDependencyReference edge in edges)
            {
                WorkspaceRevisionPortablePath.RequireCanonical(edge?.Path);
                WorkspaceRevisionText.RequireIdentity(edge!.Mode, WorkspaceRevisionSafetyLimits.MaximumContractTokenUtf8Bytes);
                if (edge.GeneratedBinding is not null)
                    WorkspaceRevisionText.GetUtf8ByteCount(edge.GeneratedBinding, WorkspaceRevisionSafetyLimits.MaximumGeneratedBindingUtf8Bytes, WorkspaceRevisionFailureCodes.StringLength);
            }
        }
    }
}

/// <summary>A catalog leaf: records in canonical path order.</summary>
public sealed record WorkspaceRevisionCatalogLeaf(IReadOnlyList<WorkspaceRevisionCatalogRecord> Records);

/// <summary>One child of a catalog index: the logical index of its first file and the path range it spans.</summary>
public sealed record WorkspaceRevisionCatalogChild(long FirstLogicalIndex, string FirstPath, string LastPath, WorkspaceRevisionArtifactDescriptor Artifact);

/// <summary>A catalog index: children in path order, each a leaf or a lower index.</summary>
public sealed record WorkspaceRevisionCatalogIndex(IReadOnlyList<WorkspaceRevisionCatalogChild> Children);

/// <summary>One file inside a content pack.</summary>
public sealed record WorkspaceRevisionPackEntry(string Path, string ContentSha256, ReadOnlyMemory<byte> Content)
{
    public long Length => Content.Length;
}

/// <summary>Several small files stored as one artifact, addressed by entry index.</summary>
public sealed record WorkspaceRevisionContentPack(IReadOnlyList<WorkspaceRevisionPackEntry> Entries);

/// <summary>A catalog record seen as the file it projects: path, kind, digest and length.</summary>
public sealed record WorkspaceRevisionProjectedEntry(string Path, string Kind, string Sha256, long Length);
