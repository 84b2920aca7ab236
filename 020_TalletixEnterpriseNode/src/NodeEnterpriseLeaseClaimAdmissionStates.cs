namespace Talletix.Enterprise.Node;

/// <summary>
/// Stable Node-owned API lease claim admission state values.
/// </summary>
internal static class NodeEnterpriseLeaseClaimAdmissionStates
{
    /// <summary>
    /// Four fixed lowercase states; editing a string changes the stable value.
    /// </summary>
    public const string Claimed = "claimed";
    public const string Wait = "wait";
    public const string Stop = "stop";
    public const string Fatal = "fatal";
}
