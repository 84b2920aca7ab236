/*
 * Reports itself unconfigured and answers both reads with an already faulted task holding an
 * InvalidOperationException. The error therefore surfaces when the caller awaits the result, not
 * when the method is called.
 */
namespace Talletix.Semantics.Execution;

using Talletix.Semantics.Audit;

public sealed class UnavailableEnterpriseCaptureConsumerRepository
    : IEnterpriseCaptureConsumerRepository
{
    public bool IsConfigured => false;
    public Task<EnterpriseCaptureConsumerStatus> ReadCaptureConsumerStatusAsync(
        EnterpriseCaptureConsumerSelection selection, EnterpriseDiscoveryConsumerPolicy policy,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.FromException<EnterpriseCaptureConsumerStatus>(
            new InvalidOperationException("Capture storage is unavailable."));
    public Task<EnterpriseCaptureConsumerResult> ReadCaptureConsumerResultAsync(
        EnterpriseCaptureConsumerRead request, EnterpriseDiscoveryConsumerPolicy policy,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        Task.FromException<EnterpriseCaptureConsumerResult>(
            new InvalidOperationException("Capture storage is unavailable."));
}
