namespace Talletix.Services;

/// <summary>
/// Default domain approval service that blocks all unapproved domains.
/// </summary>
public sealed class BlockingDomainApprovalService : IDomainApprovalService
{
    /// <summary>
    /// Every request gets Block; only an already cancelled token throws instead.
    /// </summary>
    public Task<DomainApprovalResult> RequestDomainApprovalAsync(string toolName, string url, string domain, bool playSound, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(DomainApprovalResult.Block);
    }
}
