using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>The signed root and exact closure the control plane holds for one lease.</summary>
public sealed record EnterpriseLeaseWorkspaceRevisionPayload(byte[] RootEnvelope, byte[] ExactClosure);

public sealed partial class EnterpriseNodeClient
{
    /// <summary>Reads the root envelope and exact closure bytes bound to one lease.</summary>
    public async Task<EnterpriseLeaseWorkspaceRevisionPayload> ReadLeaseRevisionAsync(string tenantId, string leaseId, CancellationToken cancellationToken = default)
    {
        using var response = await GetAsync("api/enterprise/tenants/" + Uri.EscapeDataString(tenantId) + "/leases/" + Uri.EscapeDataString(leaseId)
            + "/workspace-revision", cancellationToken).ConfigureAwait(false);
        try
        {
            return await JsonSerializer.DeserializeAsync<EnterpriseLeaseWorkspaceRevisionPayload>(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
                JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false) is { RootEnvelope: not null, ExactClosure: not null } payload
                ? payload : throw new EnterpriseNodeProtocolException("The lease revision response is incomplete.");
        }
        catch (JsonException) { throw new EnterpriseNodeProtocolException("The lease revision response is malformed."); }
    }
}
