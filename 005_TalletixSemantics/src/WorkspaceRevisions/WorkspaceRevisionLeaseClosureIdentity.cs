namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>What a lease carries about its exact closure: the signed root and work input it binds, the closure's own hash and length, and its totals.</summary>
public sealed record WorkspaceRevisionLeaseClosureIdentity(
    string RevisionRootSha256,
    string WorkInputSha256,
    string ClosureSha256,
    long ClosureLength,
    long FileCount,
    long ExpandedBytes,
    long ArtifactCount)
{
    public void Validate()
    {
        WorkspaceRevisionHash.RequireSha256(RevisionRootSha256); WorkspaceRevisionHash.RequireSha256(WorkInputSha256); WorkspaceRevisionHash.RequireSha256(ClosureSha256);
        if (ClosureLength < 1 || FileCount < 0 || ExpandedBytes < 0 || ArtifactCount < 0)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Closure, "The lease closure identity is invalid.");
    }

    /// <summary>True when the closure bytes are the ones this identity names.</summary>
    public bool Matches(WorkspaceRevisionExactClosure closure, ReadOnlySpan<byte> closureBytes) =>
        closureBytes.Length == ClosureLength && WorkspaceRevisionHash.Sha256(closureBytes) == ClosureSha256 && closure.RevisionRootSha256 == RevisionRootSha256
        && closure.WorkInputSha256 == WorkInputSha256 && closure.FileCount == FileCount && closure.ExpandedBytes == ExpandedBytes && closure.Artifacts.Count == ArtifactCount;
}
