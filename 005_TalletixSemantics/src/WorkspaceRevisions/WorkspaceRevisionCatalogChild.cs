namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One child of a catalog index: the logical index of its first file, its path range and its artifact.</summary>
public sealed record WorkspaceRevisionCatalogChild(long FirstLogicalIndex, string FirstPath, string LastPath, WorkspaceRevisionArtifactDescriptor Artifact);
