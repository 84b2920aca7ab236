namespace Talletix.Enterprise.Node;

/// <summary>
/// Machine-readable failure codes for one-lease execution session lifecycle ownership.
/// </summary>
internal static class NodeEnterpriseLeaseExecutionSessionFailureCodes
{
    /// <summary>
    /// These strings are the machine-readable codes, so keep their text unchanged.
    /// </summary>
    public const string ExecutionSessionBusy = "execution-session-busy";
    public const string WorkspaceOpenFailed = "lease-workspace-open-failed";
}
