namespace Talletix.Enterprise.Node;

/// <summary>Clients addressed at the launch's control-plane origin; the caller owns and disposes each one.</summary>
public sealed class NodeEnterpriseHttpClientFactory(EnterpriseNodeLaunchOptions options) : INodeEnterpriseHttpClientFactory
{
    public HttpClient CreateClient() => new() { BaseAddress = new Uri(options.EnterpriseBaseUrl, UriKind.Absolute) };
}
