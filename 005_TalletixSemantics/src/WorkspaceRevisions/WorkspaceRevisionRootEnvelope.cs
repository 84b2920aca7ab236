namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>A revision root with its signature, as stored in root.bin and sent to nodes.</summary>
public sealed record WorkspaceRevisionRootEnvelope(WorkspaceRevisionRoot Root, WorkspaceRevisionRootSignature Signature)
{
    /// <summary>Checks both parts and that the signature names this root's canonical hash.</summary>
    public void Validate()
    {
        if (Root is null || Signature is null) throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "The root envelope is incomplete.");
        Root.Validate(); Signature.Validate();
        if (Signature.RootSha256 != WorkspaceRevisionCanonical.ComputeRootSha256(Root))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.SignatureContract, "The signature names another root.");
    }
}
