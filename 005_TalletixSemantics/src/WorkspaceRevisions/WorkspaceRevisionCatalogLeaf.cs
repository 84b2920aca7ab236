namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>A catalog leaf: catalog records in canonical path order.</summary>
public sealed record WorkspaceRevisionCatalogLeaf(IReadOnlyList<WorkspaceRevisionCatalogRecord> Records);
