namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Names one immutable revision artifact by kind, SHA-256 of its stored bytes, stored length and the logical files it covers.</summary>
public sealed record WorkspaceRevisionArtifactDescriptor(
    WorkspaceRevisionArtifactKind Kind,
    string Sha256,
    long StoredLength,
    long LogicalFileCount)
{
    public void Validate()
    {
        if (!Enum.IsDefined(Kind)) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "The artifact kind is unknown.");
        WorkspaceRevisionHash.RequireSha256(Sha256);
        if (StoredLength < 0 || LogicalFileCount < 0) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Length, "Artifact lengths and counts cannot be negative.");
    }
}
