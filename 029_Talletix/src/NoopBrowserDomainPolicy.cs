namespace Talletix;

/// <summary>
/// The default domain policy when no whitelist is configured: off, so every domain is allowed and
/// nothing is ever put to the user.
/// </summary>
public sealed class NoopBrowserDomainPolicy : IBrowserDomainPolicy
{
    public bool IsEnabled => false;

    public bool IsDomainAllowed(string url) => true;

    /// <summary>The URL's host, or the text as given when it is not an absolute URL.</summary>
    public string ExtractDomain(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : url;

    public Task<BrowserDomainApprovalResult> RequestDomainApprovalAsync(string url, string source, CancellationToken cancellationToken = default)
        => Task.FromResult(BrowserDomainApprovalResult.AllowOnce);
}

/// <summary>The default domain audit: records nothing.</summary>
public sealed class NoopBrowserDomainAudit : IBrowserDomainAudit
{
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public void RecordDomainBlock(string source, string url, string domain, string sessionId)
    {
    }
}
