/*
 * Declares the outcomes of a domain approval request and an async call that asks for one, given a
 * tool name, URL and domain.
 */
namespace Talletix.Services;

public enum DomainApprovalResult
{
    Block,
    AllowOnce,
    AllowForSession,
    AddToWhitelist
}

public interface IDomainApprovalService
{
    Task<DomainApprovalResult> RequestDomainApprovalAsync(string toolName, string url, string domain, bool playSound, CancellationToken cancellationToken = default);
}
