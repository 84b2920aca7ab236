namespace Talletix.Enterprise.Node;

using System.Net.Http;

/// <summary>
/// Creates HTTP clients for owned API lease runtime paths.
/// </summary>
public interface INodeEnterpriseHttpClientFactory
{
    /// <summary>
    /// Creates an HTTP client owned by the caller.
    /// </summary>
    HttpClient CreateClient();
}
