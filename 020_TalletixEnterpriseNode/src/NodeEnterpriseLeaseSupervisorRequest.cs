/*
 * Bundles what one supervisor run needs: the control-plane client, node identity, execution
 * family, capacity and timing, plus callbacks for readiness checks, completion recovery, lease
 * execution and event reporting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Both failure callbacks receive only a short code string.
/// </summary>
internal sealed record NodeEnterpriseLeaseSupervisorRequest(
    IEnterpriseNodeControlPlaneClient Client, string TenantId, string NodeId,
    string ExecutionFamily, int Capacity, NodeEnterpriseLeaseRunnerTiming Timing,
    Func<bool> RecoveryTransportReady,
    Func<CancellationToken, Task<bool>> RecoverPendingCompletion,
    Func<bool> ClaimRuntimeReady,
    Func<EnterpriseLeaseGrant, CancellationToken, Task<NodeEnterpriseLeaseWorkerOutcome>> ExecuteLease,
    Action LeaseClaimed, Action<NodeEnterpriseLeaseWorkerOutcome> LeaseFinished,
    Action<string> TransientFailure, Action<string> SafetySuspension);
