namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One file an exact closure must contain, pinned by deployable kind, SHA-256 and length.</summary>
public sealed record WorkspaceRevisionRequiredContentBinding(string Path, string Kind, string ContentSha256, long Length);
