using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// What the node cache needs to fetch and verify one lease's revision: the lease's identity, its
/// revision key, the closure identity and the signed root bytes (left out by the caller; the cache
/// fills them in once it has downloaded them).
/// </summary>
public sealed record EnterpriseLeaseWorkspaceRevisionResolution(
    string LeaseId,
    string CampaignId,
    string BatchId,
    string WorkUnitId,
    string ExtractorId,
    string ExecutionFamily,
    WorkspaceRevisionKey Key,
    int AttemptNumber,
    WorkspaceRevisionLeaseClosureIdentity Closure,
    byte[]? RootEnvelope = null)
{
    public void Validate()
    {
        foreach (string? value in new[] { LeaseId, CampaignId, BatchId, WorkUnitId, ExtractorId, ExecutionFamily })
            WorkspaceRevisionText.RequireIdentity(value, 256);
        if (Key is null || Key.Validate().Count != 0 || AttemptNumber < 1 || Closure is null || RootEnvelope is not { Length: > 0 })
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Identity, "The lease revision resolution is incomplete.");
        Closure.Validate();
        // The root bytes must be the root the closure names.
        if (WorkspaceRevisionCanonical.ComputeRootSha256(WorkspaceRevisionCanonical.ReadRootEnvelope(RootEnvelope).Root) != Closure.RevisionRootSha256)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Digest, "The root envelope is not the closure's root.");
    }
}
