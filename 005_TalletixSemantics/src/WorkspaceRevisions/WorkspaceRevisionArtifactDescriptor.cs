namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Names one immutable revision artifact by kind, SHA-256 and exact stored length.</summary>
public sealed record WorkspaceRevisionArtifactDescriptor(WorkspaceRevisionArtifactKind Kind, string Sha256, long StoredLength);
