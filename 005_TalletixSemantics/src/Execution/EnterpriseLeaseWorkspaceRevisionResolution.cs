using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Which revision one lease runs against and the closure it may use; once resolved it also holds
/// the signed root envelope and exact closure bytes.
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
    byte[]? RootEnvelope = null,
    byte[]? ExactClosure = null)
{
    /// <summary>Throws WorkspaceRevisionContractException when any identity or the closure identity is invalid.</summary>
    public void Validate()
    {
        foreach (string value in new[] { LeaseId, CampaignId, BatchId, WorkUnitId, ExtractorId, ExecutionFamily }) WorkspaceRevisionText.RequireIdentity(value);
        if (Key is null || Key.Validate().Count > 0 || AttemptNumber < 1 || Closure is null)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Identity, "The lease revision resolution is invalid.");
        Closure.Validate();
    }
}
