using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Owns one claimed Enterprise lease while a case is being executed. It refreshes the lease through its
/// Control Plane and cancels execution when authority is rejected or cannot be proven before the strict expiry margin.
/// </summary>
internal sealed class NodeEnterpriseLeaseRenewal
{
    private readonly NodeEnterpriseLeaseExecutionRegistration _execution;
    private readonly Task _monitor;
    private readonly object _sync = new();
    private DateTimeOffset _expiresAt;
    private string? _failureCode;
    private bool _valid = true;

    internal NodeEnterpriseLeaseRenewal(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseRunnerTiming timing,
        NodeEnterpriseLeaseExecutionRegistration execution)
    {
        _execution = execution;
        _expiresAt = lease.ExpiresAt;
        // _expiresAt is set before the monitor starts, so a snapshot taken immediately after
        // construction already reports the granted expiry.
        _monitor = MonitorAsync(client, tenantId, nodeId, lease, timing);
    }

    internal NodeEnterpriseLeaseRenewalSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // All three fields are read under one lock, so Valid, ExpiresAt and FailureCode always
            // come from the same moment.
            return new NodeEnterpriseLeaseRenewalSnapshot(_valid, _expiresAt, _failureCode);
        }
    }

    internal async Task StopAsync()
    {
        _execution.Cancel();
        // A cancellation exception is swallowed only when this execution was cancelled; any other
        // fault still reaches the caller.
        try { await _monitor.ConfigureAwait(false); }
        catch (OperationCanceledException) when (_execution.IsCancellationRequested) { }
    }

    private async Task MonitorAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseRunnerTiming timing)
    {
        try
        {
            TimeSpan delay = timing.RenewalInterval;
            while (!_execution.IsCancellationRequested)
            {
                // The delay comes first, so the first heartbeat is sent one interval after the
                // claim. Cancellation ends the loop through the outer catch.
                await Task.Delay(delay, _execution.Token).ConfigureAwait(false);
                try
                {
                    var result = await client.HeartbeatLeaseAsync(
                        new EnterpriseLeaseHeartbeatRequest(tenantId, nodeId, lease.LeaseId, lease.LeaseToken, timing.LeaseSeconds),
                        _execution.Token).ConfigureAwait(false);
                    // An accepted reply with no expiry counts as a rejection because it gives no
                    // new deadline.
                    if (!result.Accepted || result.ExpiresAt is null) { Reject("lease-heartbeat-rejected"); return; }
                    lock (_sync) { _expiresAt = result.ExpiresAt.Value; }
                    delay = timing.RenewalInterval;
                }
                catch (EnterpriseNodeClientException)
                {
                    // Client failures are retried until 15 s before the last known expiry. With
                    // expiry at T, a failure at T-16s retries at T-15s or the next interval,
                    // whichever comes first; one at T-14s rejects.
                    var expiresAt = GetSnapshot().ExpiresAt;
                    // Do not treat an unavoidable probe delay as lease loss; keep a conservative strict-expiry margin.
                    if (DateTimeOffset.UtcNow >= expiresAt.AddSeconds(-15)) { Reject("lease-heartbeat-unavailable"); return; }
                    var untilMargin = expiresAt.AddSeconds(-15) - DateTimeOffset.UtcNow;
                    delay = TimeSpan.FromTicks(Math.Clamp(untilMargin.Ticks, 0, timing.RenewalInterval.Ticks));
                }
            }
        }
        catch (OperationCanceledException) when (_execution.IsCancellationRequested) { }
    }

    private void Reject(string code)
    {
        lock (_sync)
        {
            _valid = false;
            _failureCode = code;
        }
        // Failure state is recorded before cancelling, so code reacting to cancellation sees the
        // failure code.
        _execution.Cancel();
    }
}
