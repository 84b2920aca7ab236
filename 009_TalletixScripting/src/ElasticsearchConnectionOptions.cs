namespace Talletix.Scripting;

/// <summary>
/// Configuration options for Elasticsearch connections.
/// </summary>
public sealed record ElasticsearchConnectionOptions(
    string CacheKey,
    string Url,
    string? ApiKey = null,
    string? Username = null,
    string? Password = null,
    bool SkipCertificateValidation = false)
{
    /// <summary>
    /// Whether authentication is configured (either API key or basic auth).
    /// </summary>
    public bool HasAuthentication => !string.IsNullOrEmpty(ApiKey) || 
                                    (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password));
}
