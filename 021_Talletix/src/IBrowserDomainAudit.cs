namespace Talletix;

/// <summary>
/// Interface for recording domain blocking events. Abstracts the audit
/// implementation so services can record blocking events without
/// depending on concrete implementations.
/// </summary>
public interface IBrowserDomainAudit
{
    /// <summary>
    /// Gets the current browser session identifier.
    /// </summary>
    string SessionId { get; }

    /// <summary>
    /// Records a domain blocking event.
    /// </summary>
    /// <param name="source">The origin of the block.</param>
    /// <param name="url">The full URL that was blocked.</param>
    /// <param name="domain">The domain that triggered the block.</param>
    /// <param name="sessionId">The session identifier.</param>
    void RecordDomainBlock(string source, string url, string domain, string sessionId);
}
