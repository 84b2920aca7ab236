using System.Globalization;
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Attempt-bound, bodyless failure for a leased discovery delivery.  The
/// caller must prove its current frozen assignment, request identity, work
/// identity, family policy, and lease; any mismatch is indistinguishable from
/// an unavailable or stale lease.
/// </summary>
public sealed record EnterpriseDiscoveryFailureRequest(
    EnterpriseLeaseAuthorizationRequest Lease,
    EnterpriseDiscoveryWorkBinding Work,
    int AttemptNumber,
    string FailureCode)
{
    /// <summary>
    /// Kept out of serialized JSON. The lease and work must belong to the same tenant, attempts
    /// count from 1, and only the two listed failure codes are accepted.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Lease?.Validate().Count == 0
        && Work?.IsValid == true
        && Lease.TenantId == Work.Revision.TenantId
        && AttemptNumber > 0
        && IsFailureCode(FailureCode);

    public static bool IsFailureCode(string value) =>
        value is "invocation-failed" or "invocation-interrupted";

    /// <summary>
    /// The identity binds tenant, node, lease, work input and attempt, so a retry with a new
    /// attempt number gets a distinct identity. The attempt is written with the invariant culture
    /// so the digest is the same on every locale.
    /// </summary>
    public string ComputeIdentity()
    {
        if (!IsValid) throw new ArgumentException("Invalid discovery failure.");
        return WorkspaceRevisionWorkInputDigest.Compute(
            "discovery-failure-v1",
            Lease.TenantId,
            Lease.NodeId,
            Lease.LeaseId,
            EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(Work),
            AttemptNumber.ToString(CultureInfo.InvariantCulture),
            FailureCode);
    }

    public override string ToString() =>
        "Discovery failure request (authority omitted)";
}
