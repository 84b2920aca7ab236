namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One file a lease needs: its path, kind, content hash and length, and where it is stored.</summary>
public sealed record WorkspaceRevisionClosureEntry(
    string Path,
    string DeployableKind,
    string ContentSha256,
    long ContentLength,
    WorkspaceRevisionArtifactDescriptor ContentArtifact,
    int PackEntryIndex);
