using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>The signed root and exact closure the control plane holds for one lease.</summary>
public sealed record EnterpriseLeaseWorkspaceRevisionPayload(byte[] RootEnvelope, byte[] ExactClosure);

/// <summary>Where the revision cache reads a lease's signed root and exact closure and downloads artifacts.</summary>
public interface IEnterpriseWorkspaceRevisionSource
{
    Task<EnterpriseLeaseWorkspaceRevisionPayload> ReadLeaseRevisionAsync(string tenantId, string leaseId, CancellationToken cancellationToken = default);
    Task<long> DownloadArtifactAsync(Talletix.Semantics.Catalog.WorkspaceRevisionKey key, WorkspaceRevisionArtifactDescriptor descriptor, Stream destination, CancellationToken cancellationToken = default);
}

public sealed partial class EnterpriseNodeClient : IEnterpriseWorkspaceRevisionSource
{
    /// <summary>Reads the root envelope and exact closure bytes bound to one lease.</summary>
    public async Task<EnterpriseLeaseWorkspaceRevisionPayload> ReadLeaseRevisionAsync(string tenantId, string leaseId, CancellationToken cancellationToken = default)
    {
        // The response is disposed when this method returns, so the overload below has to finish
        // reading the body before control comes back here.
        using var response = await GetAsync(LeaseRevision(tenantId, leaseId), cancellationToken).ConfigureAwait(false);
        return await ReadLeaseRevisionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both ids are escaped, so a slash, question mark or percent sign inside an id stays within
    /// its own path segment instead of adding segments or a query.
    /// </summary>
    internal static string LeaseRevision(string tenantId, string leaseId) =>
        "api/enterprise/tenants/" + Uri.EscapeDataString(tenantId) + "/leases/" + Uri.EscapeDataString(leaseId) + "/workspace-revision";

    /// <summary>
    /// A JSON null body and a missing array both surface as EnterpriseNodeProtocolException, the
    /// same type as malformed JSON, so callers handle one exception type. The Web options match
    /// property names case-insensitively and read each byte array from a base64 string.
    /// </summary>
    internal static async Task<EnterpriseLeaseWorkspaceRevisionPayload> ReadLeaseRevisionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<EnterpriseLeaseWorkspaceRevisionPayload>(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
                JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false) is { RootEnvelope: not null, ExactClosure: not null } payload
                ? payload : throw new EnterpriseNodeProtocolException("The lease revision response is incomplete.");
        }
        catch (JsonException) { throw new EnterpriseNodeProtocolException("The lease revision response is malformed."); }
    }
}
