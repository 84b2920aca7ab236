using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.RateLimiting;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Fixed limits for downloads, metadata and quarantine. MaximumMetadataBytes is 4 MiB (4,194,304
/// bytes) and MaximumQuarantineBytes is 64 MiB (67,108,864 bytes).
/// </summary>
public static class EnterpriseWorkspaceRevisionCacheLimits
{
    public const int MaximumParallelDownloads = 16;
    public const int MaximumDownloadAttempts = 5;
    public const int MetadataSchemaVersion = 1;
    public const int MaximumMetadataBytes = 4 * 1024 * 1024;
    public const int MaximumQuarantineFiles = 8;
    public const long MaximumQuarantineBytes = 64L * 1024 * 1024;
}

/// <summary>
/// Supplies the access token for requests to the server node.
/// </summary>
public interface IEnterpriseNodeAccessTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Downloads signed revision roots, exact closures and immutable artifacts from the control plane
/// (the HttpClient carries the base address and bearer token). Bytes are checked by the caller
/// against the descriptors they were asked for.
/// </summary>
public sealed partial class EnterpriseNodeClient(HttpClient httpClient)
{
    /// <summary>Streams one artifact into destination and returns its byte count.</summary>
    public async Task<long> DownloadArtifactAsync(Talletix.Semantics.Catalog.WorkspaceRevisionKey key, WorkspaceRevisionArtifactDescriptor descriptor,
        Stream destination, CancellationToken cancellationToken = default)
    {
        using var response = await GetAsync(Artifact(key, descriptor), cancellationToken).ConfigureAwait(false);
        return await CopyAsync(response, destination, cancellationToken).ConfigureAwait(false);
    }

    internal static string Artifact(Talletix.Semantics.Catalog.WorkspaceRevisionKey key, WorkspaceRevisionArtifactDescriptor descriptor) =>
        Revision(key) + "artifacts/" + WorkspaceRevisionArtifactStorageContract.KindToken(descriptor.Kind) + "/" + descriptor.Sha256;

    internal static async Task<long> CopyAsync(HttpResponseMessage response, Stream destination, CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        long before = destination.Position;
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        return destination.Position - before;
    }

    private static string Revision(Talletix.Semantics.Catalog.WorkspaceRevisionKey key) =>
        "api/enterprise/tenants/" + Uri.EscapeDataString(key.TenantId) + "/workspaces/" + Uri.EscapeDataString(key.WorkspaceId)
        + "/revisions/" + Uri.EscapeDataString(key.RevisionId) + "/";

    private async Task<HttpResponseMessage> GetAsync(string route, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try { response = await httpClient.GetAsync(route, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException exception) { throw new EnterpriseNodeClientException(null, "The workspace revision could not be downloaded.", exception); }
        if (response.IsSuccessStatusCode) return response;
        using (response)
            throw response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? new EnterpriseNodeClientAuthenticationException("The control plane rejected the node's access token.")
                : new EnterpriseNodeClientException(response.StatusCode, "The workspace revision download answered " + (int)response.StatusCode + ".");
    }
}
