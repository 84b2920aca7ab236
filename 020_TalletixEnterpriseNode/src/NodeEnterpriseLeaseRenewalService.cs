using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Starts one bounded Enterprise lease renewal monitor for a claimed lease. It is deliberately stateless and contains
/// no execution controller; the runner retains the per-lease execution and awaits its optional monitor independently.
/// </summary>
public sealed class NodeEnterpriseLeaseRenewalService
{
    private readonly NodeEnterpriseLeaseRunnerTiming _timing;

    /// <summary>Configures the process-wide renewal cadence. TTL and interval rules stay in <see cref="NodeEnterpriseLeaseRunnerTiming"/>.</summary>
    public NodeEnterpriseLeaseRenewalService(NodeEnterpriseLeaseRunnerTiming timing)
    {
        // Invalid timing fails here, once, rather than on every started lease.
        if (!timing.IsValid) throw new ArgumentException("The Enterprise lease renewal timing is invalid.", nameof(timing));
        _timing = timing;
    }

    /// <summary>
    /// Each call starts a new monitor at once. It runs until the execution is cancelled, either
    /// through StopAsync or by a rejection.
    /// </summary>
    internal NodeEnterpriseLeaseRenewal Start(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionRegistration execution)
        => new(client, tenantId, nodeId, lease, _timing, execution);
}
