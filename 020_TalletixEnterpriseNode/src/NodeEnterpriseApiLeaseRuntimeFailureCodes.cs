namespace Talletix.Enterprise.Node;

/// <summary>
/// Stable Node-owned API lease runtime failure codes.
/// </summary>
internal static class NodeEnterpriseApiLeaseRuntimeFailureCodes
{
    /// <summary>
    /// Renaming a constant is harmless, but editing its string changes the stable code itself.
    /// </summary>
    public const string WorkspaceInvalid = "api-runtime-workspace-invalid";
    public const string WorkspaceBusy = "api-runtime-workspace-busy";
    public const string OpenFailed = "api-runtime-open-failed";
}
