using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

/// <summary>
/// One reviewed workspace file as inspected on disk: path, kind, digest and length, its dependency
/// edges, the semantic group it packs with, and whether it may be stored as a standalone blob.
/// </summary>
public sealed record WorkspaceRevisionReleaseFileFact(
    string Path,
    string Kind,
    string ContentSha256,
    long Length,
    IReadOnlyList<WorkspaceRevisionDependencyReference> Dependencies,
    string SemanticGroupKey,
    bool StandaloneBlobAllowed);

/// <summary>One file's place in a packing plan: the unit it lands in and that unit's stored bytes.</summary>
public sealed record WorkspaceRevisionReleasePackAssignment(string Path, long FileLength, long UnitId, long UnitStoredBytes);

/// <summary>A built catalog node (leaf or index) with the path range it spans.</summary>
public sealed record WorkspaceRevisionReleaseCatalogNode(string FirstPath, string LastPath, WorkspaceRevisionArtifactDescriptor Descriptor);

/// <summary>Orders assignments by canonical path; a null assignment sorts first.</summary>
internal sealed class WorkspaceRevisionReleasePackAssignmentPathComparer : IComparer<WorkspaceRevisionReleasePackAssignment>
{
    public static WorkspaceRevisionReleasePackAssignmentPathComparer Instance { get; } = new();

    public int Compare(WorkspaceRevisionReleasePackAssignment? left, WorkspaceRevisionReleasePackAssignment? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        return WorkspaceRevisionPortablePath.CanonicalComparer.Compare(left.Path, right.Path);
    }
}

/// <summary>Orders catalog records by canonical path; a null record sorts first.</summary>
internal sealed class WorkspaceRevisionReleaseCatalogRecordPathComparer : IComparer<WorkspaceRevisionCatalogRecord>
{
    public static WorkspaceRevisionReleaseCatalogRecordPathComparer Instance { get; } = new();

    public int Compare(WorkspaceRevisionCatalogRecord? left, WorkspaceRevisionCatalogRecord? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        return WorkspaceRevisionPortablePath.CanonicalComparer.Compare(left.Path, right.Path);
    }
}
