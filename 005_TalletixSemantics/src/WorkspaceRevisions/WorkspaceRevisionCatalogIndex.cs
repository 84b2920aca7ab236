namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>A catalog index node: children in path order with contiguous logical indices.</summary>
public sealed record WorkspaceRevisionCatalogIndex(IReadOnlyList<WorkspaceRevisionCatalogChild> Children);
