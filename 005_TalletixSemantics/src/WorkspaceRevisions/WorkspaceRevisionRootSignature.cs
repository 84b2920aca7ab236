namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>An ECDSA P-256 signature (P1363 form) by one named key over the root's signing hash.</summary>
public sealed record WorkspaceRevisionRootSignature(string KeyId, string Algorithm, string RootSha256, byte[] Value)
{
    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(KeyId);
        WorkspaceRevisionHash.RequireSha256(RootSha256);
        if (Algorithm != WorkspaceRevisionContract.SignatureAlgorithm || Value is not { Length: 64 })
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.SignatureContract, "The root signature must be a 64-byte P-256 P1363 signature.");
    }
}
