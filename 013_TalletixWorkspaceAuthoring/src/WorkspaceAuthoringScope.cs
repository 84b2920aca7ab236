using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// One exact tenant and workspace that an authoring call acts within; record equality lets callers
/// allow-list scopes.
/// </summary>
public sealed record WorkspaceAuthoringScope(string TenantId, string WorkspaceId)
{
    public void Validate()
    {
        try
        {
            WorkspaceRevisionText.RequireIdentity(TenantId);
            WorkspaceRevisionText.RequireIdentity(WorkspaceId);
        }
        catch (WorkspaceRevisionContractException exception)
        {
            throw new WorkspaceAuthoringContractException(
                WorkspaceAuthoringFailureCodes.Scope, "The authoring scope is invalid.", exception);
        }
    }
}
