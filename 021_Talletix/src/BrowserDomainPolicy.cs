using System.Threading;
using System.Threading.Tasks;

namespace Talletix;

/// <summary>
/// Represents the user's response when a domain blocking event occurs.
/// </summary>
public enum BrowserDomainApprovalResult
{
    /// <summary>Block the navigation/request.</summary>
    Block,

    /// <summary>Allow this one response without changing policy.</summary>
    AllowOnce,

    /// <summary>Allow the domain for the current browser session.</summary>
    AllowForSession,

    /// <summary>Add the domain to the persistent whitelist.</summary>
    AddToWhitelist
}

/// <summary>
/// Interface for domain blocking policies. Provides a service contract for
/// domain allowance checking and decoupling from concrete implementation.
/// </summary>
public interface IBrowserDomainPolicy
{
    /// <summary>Gets a value indicating whether domain blocking is enabled.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Determines whether a URL is allowed by the current policy.
    /// </summary>
    /// <param name="url">The URL to check.</param>
    /// <returns>True if the URL is allowed, false if it should be blocked.</returns>
    bool IsDomainAllowed(string url);

    /// <summary>
    /// Extracts the domain from a URL.
    /// </summary>
    /// <param name="url">The URL to extract the domain from.</param>
    /// <returns>The domain of the URL.</returns>
    string ExtractDomain(string url);

    /// <summary>
    /// Requests explicit user approval for a blocked domain.
    /// </summary>
    Task<BrowserDomainApprovalResult> RequestDomainApprovalAsync(string url, string source, CancellationToken cancellationToken = default);
}
