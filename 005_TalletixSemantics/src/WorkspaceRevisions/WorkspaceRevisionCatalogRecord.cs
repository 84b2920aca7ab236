namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One logical file of a revision: its path, deployable kind, content hash and length, the artifact holding it (and its entry index when that artifact is a pack, else -1), and the paths it depends on.</summary>
public sealed record WorkspaceRevisionCatalogRecord(
    string Path,
    string DeployableKind,
    string ContentSha256,
    long ContentLength,
    WorkspaceRevisionArtifactDescriptor ContentArtifact,
    int PackEntryIndex,
    IReadOnlyList<WorkspaceRevisionDependencyReference>? Dependencies)
{
    public void Validate()
    {
        WorkspaceRevisionPortablePath.RequireCanonical(Path);
        WorkspaceRevisionText.RequireIdentity(DeployableKind);
        WorkspaceRevisionHash.RequireSha256(ContentSha256);
        ContentArtifact.Validate();
        bool packed = ContentArtifact.Kind == WorkspaceRevisionArtifactKind.ContentPack;
        if (ContentLength < 0 || (packed ? PackEntryIndex < 0 || PackEntryIndex >= ContentArtifact.LogicalFileCount
                : ContentArtifact.Kind != WorkspaceRevisionArtifactKind.StandaloneBlob || PackEntryIndex != -1 || ContentArtifact.StoredLength != ContentLength))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.PackReference, "A catalog record references its content incorrectly.");
        foreach (var dependency in Dependencies ?? []) { WorkspaceRevisionPortablePath.RequireCanonical(dependency.Path); WorkspaceRevisionText.RequireIdentity(dependency.Mode); }
    }
}
