namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One dependency edge of a catalog record: the path depended on, how ("static", "catalog-member", …), and the generated binding name if any.</summary>
public sealed record WorkspaceRevisionDependencyReference(string Path, string Mode, string? GeneratedBinding = null);
