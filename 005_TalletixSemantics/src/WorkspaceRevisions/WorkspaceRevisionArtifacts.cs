namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Numbering starts at 1, so default(WorkspaceRevisionArtifactKind), which is 0, matches no kind.
/// </summary>
public enum WorkspaceRevisionArtifactKind : byte
{
    CatalogLeaf = 1,
    CatalogIndex = 2,
    ContentPack = 3,
    StandaloneBlob = 4,
    /// <summary>A file's bytes stored whole, as a standalone blob rather than inside a content pack.</summary>
    RawContent = StandaloneBlob
}

/// <summary>Explicit escape hatch for the single canonical root envelope, which cannot reference itself by artifact digest.</summary>
public delegate ReadOnlyMemory<byte> WorkspaceRevisionArtifactResolver(WorkspaceRevisionArtifactDescriptor descriptor);
