using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
namespace Talletix.Enterprise.DiscoveryWorker;

/// <summary>
/// Lease authority for one discovery invocation. It renews the lease through the control plane
/// once a third of the granted span has passed, and cancels ExecutionToken as soon as a renewal is
/// refused or the lease can no longer be proven before its expiry margin.
/// </summary>
internal sealed class DiscoveryLeaseAuthority : IDiscoveryInvocationAuthority, IDisposable
{
    private readonly IEnterpriseNodeControlPlaneClient _client; private readonly EnterpriseLeaseAuthorizationRequest _lease;
    private readonly CancellationTokenSource _execution; private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset _renewedAt; private DateTimeOffset _expiresAt; private readonly int _leaseSeconds;
    public DiscoveryLeaseAuthority(IEnterpriseNodeControlPlaneClient client, EnterpriseLeaseAuthorizationRequest lease, EnterpriseLeaseGrant grant, CancellationToken token)
    {
        _client = client; _lease = lease;
        WorkInputSha256 = EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(grant.Discovery!);
        LeaseId = grant.LeaseId; AttemptNumber = grant.AttemptNumber;
        _renewedAt = grant.AcquiredAt; _expiresAt = grant.ExpiresAt;
        // Each renewal asks for the span the lease was granted with.
        _leaseSeconds = (int)Math.Ceiling((grant.ExpiresAt - grant.AcquiredAt).TotalSeconds);
        _execution = CancellationTokenSource.CreateLinkedTokenSource(token);
    }
    public string WorkInputSha256 { get; }
    public string LeaseId { get; }
    public int AttemptNumber { get; }
    /// <summary>The refusal the control plane returned; null while the lease holds or when it was only lost by time.</summary>
    public EnterpriseLeaseMutationResult? Rejection { get; private set; }
    /// <summary>Cancelled when the caller's token is, or once the lease is refused or lost.</summary>
    public CancellationToken ExecutionToken => _execution.Token;

    public async ValueTask<bool> IsActiveAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (Rejection is not null || _execution.IsCancellationRequested) return false;
            var now = DateTimeOffset.UtcNow;
            // With the default 120 s lease a renewal is sent 40 s after the last one.
            if (now < _renewedAt + (_expiresAt - _renewedAt) / 3) return true;
            EnterpriseLeaseMutationResult result;
            try
            {
                result = await _client.HeartbeatLeaseAsync(new(_lease.TenantId, _lease.NodeId, _lease.LeaseId, _lease.LeaseToken, _leaseSeconds), token).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // An unreachable control plane is retried on the next check until 15 s before the
                // last known expiry; after that the lease counts as lost.
                if (now < _expiresAt.AddSeconds(-15)) return true;
                _execution.Cancel(); return false;
            }
            if (result is null || result.LeaseId != LeaseId) throw new InvalidDataException("The lease renewal answered for another lease.");
            // An accepted reply without a new expiry gives no deadline, so it counts as a refusal.
            if (!result.Accepted || result.ExpiresAt is not { } expires) { Rejection = result; _execution.Cancel(); return false; }
            _renewedAt = now; _expiresAt = expires;
            return true;
        }
        finally { _gate.Release(); }
    }

    public void Dispose() { _execution.Dispose(); _gate.Dispose(); }
}
