namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Names one immutable revision artifact by kind, SHA-256 and exact stored length; LogicalFileCount
/// is the number of workspace files the artifact carries or spans.
/// </summary>
public sealed record WorkspaceRevisionArtifactDescriptor(WorkspaceRevisionArtifactKind Kind, string Sha256, long StoredLength, long LogicalFileCount = 0)
{
    public void Validate()
    {
        if (!Enum.IsDefined(Kind)) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "An artifact kind is invalid.");
        WorkspaceRevisionHash.RequireSha256(Sha256);
        if (StoredLength < 1 || LogicalFileCount < 0) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Length, "An artifact length is invalid.");
    }
}
