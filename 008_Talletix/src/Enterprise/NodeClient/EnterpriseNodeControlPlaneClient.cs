/*
 * Talks to the control plane over HTTP for a node. Every call funnels through SendAsync, which
 * fetches a token, builds the request, adds any per-call headers and maps transport and status
 * failures to the client's exception types. PostAsync wraps that with JSON serialization of the
 * request and deserialization of the reply, and routes come from _root for node and lease calls
 * and from _base for revision downloads. A successful response is handed back undisposed, and each
 * caller disposes it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.NodeClient;

/// <summary>Where a node reaches its control plane, and as which tenant and node.</summary>
public sealed record EnterpriseNodeControlPlaneOptions(Uri BaseUri, string TenantId, string NodeId);

/// <summary>
/// The node's side of the control plane: heartbeats and leases, lease heartbeats and completions,
/// materialization and artifact upload, and the discovery failure, completion and delivery-recovery
/// exchanges, and the downloads of a lease's workspace revision.
/// </summary>
public interface IEnterpriseNodeControlPlaneClient : IEnterpriseWorkspaceRevisionSource
{
    /// <summary>
    /// Node-level calls; the rest of the interface acts on one lease.
    /// </summary>
    Task<EnterpriseNodeRecord> RecordHeartbeatAsync(EnterpriseNodeHeartbeat heartbeat, CancellationToken cancellationToken = default);
    Task<EnterpriseCampaignLeasePage> AcquireLeasesAsync(EnterpriseLeaseAcquireRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The implementation posts each lease call under that lease's own route.
    /// </summary>
    Task<EnterpriseLeaseMutationResult> HeartbeatLeaseAsync(EnterpriseLeaseHeartbeatRequest request, CancellationToken cancellationToken = default);
    Task<EnterpriseLeaseMutationResult> CompleteLeaseAsync(EnterpriseLeaseCompletionRequest request, CancellationToken cancellationToken = default);
    Task<EnterpriseLeaseMaterializationResult> MaterializeAsync(EnterpriseLeaseMaterializationRequest request, CancellationToken cancellationToken = default);
    Task UploadArtifactAsync(EnterpriseLeaseArtifactUploadRequest request, Stream content, CancellationToken cancellationToken = default);
    Task<EnterpriseDiscoveryFailureAcceptance> FailDiscoveryLeaseAsync(EnterpriseDiscoveryFailureRequest request, CancellationToken cancellationToken = default);
    Task<EnterpriseDiscoveryCompletionReceipt> ReadDiscoveryCompletionAsync(EnterpriseDiscoveryCompletionRequest request, CancellationToken cancellationToken = default);
    Task<EnterpriseDiscoveryRetainedFailureReadResult> ReadDiscoveryRetainedFailureAsync(EnterpriseDiscoveryCompletionRequest request, CancellationToken cancellationToken = default);
    Task<EnterpriseDiscoveryDeliveryRecoveryAcceptance?> OfferDiscoveryDeliveryRecoveryAsync(EnterpriseDiscoveryDeliveryRecoveryOffer offer, CancellationToken cancellationToken = default);
    Task<EnterpriseDiscoveryResultAcceptance> SubmitRecoveredDiscoveryResultAsync(EnterpriseDiscoveryDeliveryRecoverySubmission submission, CancellationToken cancellationToken = default);
}

/// <summary>
/// JSON over HTTP under api/enterprise/tenants/{tenant}/nodes/{node}/…, with a fresh bearer token on
/// every request. A 401 throws EnterpriseNodeClientAuthenticationException, any other failure status
/// EnterpriseNodeClientException with that status, and an empty or malformed body
/// EnterpriseNodeProtocolException.
/// </summary>
public sealed class EnterpriseNodeControlPlaneClient(HttpClient httpClient, IEnterpriseNodeAccessTokenProvider tokens, EnterpriseNodeControlPlaneOptions options)
    : IEnterpriseNodeControlPlaneClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The base address with exactly one trailing slash; revision and artifact routes built by
    /// EnterpriseNodeClient are appended to it.
    /// </summary>
    private readonly string _base = options.BaseUri.AbsoluteUri.TrimEnd('/') + "/";
    /// <summary>
    /// Tenant and node ids are escaped, so an id such as "a/b" becomes the single segment "a%2Fb"
    /// and cannot add a path level.
    /// </summary>
    private readonly string _root = options.BaseUri.AbsoluteUri.TrimEnd('/') + "/api/enterprise/tenants/" + Uri.EscapeDataString(options.TenantId)
        + "/nodes/" + Uri.EscapeDataString(options.NodeId) + "/";

    /// <summary>
    /// Heartbeat and acquisition post to node-level routes directly under _root.
    /// </summary>
    public Task<EnterpriseNodeRecord> RecordHeartbeatAsync(EnterpriseNodeHeartbeat heartbeat, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseNodeRecord>(_root + "heartbeat", heartbeat, cancellationToken);
    public Task<EnterpriseCampaignLeasePage> AcquireLeasesAsync(EnterpriseLeaseAcquireRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseCampaignLeasePage>(_root + "leases/acquire", request, cancellationToken);
    /// <summary>
    /// Lease mutations take the lease id from the request itself.
    /// </summary>
    public Task<EnterpriseLeaseMutationResult> HeartbeatLeaseAsync(EnterpriseLeaseHeartbeatRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseLeaseMutationResult>(Lease(request.LeaseId, "heartbeat"), request, cancellationToken);
    public Task<EnterpriseLeaseMutationResult> CompleteLeaseAsync(EnterpriseLeaseCompletionRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseLeaseMutationResult>(Lease(request.LeaseId, "complete"), request, cancellationToken);
    public Task<EnterpriseLeaseMaterializationResult> MaterializeAsync(EnterpriseLeaseMaterializationRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseLeaseMaterializationResult>(Lease(request.LeaseId, "materialize"), request, cancellationToken);
    /// <summary>
    /// Discovery requests carry the lease inside a nested Lease object, so the route id is read
    /// from there.
    /// </summary>
    public Task<EnterpriseDiscoveryFailureAcceptance> FailDiscoveryLeaseAsync(EnterpriseDiscoveryFailureRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseDiscoveryFailureAcceptance>(Lease(request.Lease.LeaseId, "discovery/failure"), request, cancellationToken);
    public Task<EnterpriseDiscoveryCompletionReceipt> ReadDiscoveryCompletionAsync(EnterpriseDiscoveryCompletionRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseDiscoveryCompletionReceipt>(Lease(request.Lease.LeaseId, "discovery/completion"), request, cancellationToken);
    public Task<EnterpriseDiscoveryRetainedFailureReadResult> ReadDiscoveryRetainedFailureAsync(EnterpriseDiscoveryCompletionRequest request, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseDiscoveryRetainedFailureReadResult>(Lease(request.Lease.LeaseId, "discovery/retained-failure"), request, cancellationToken);
    /// <summary>
    /// The offer carries its lease inside Completion, and the submission below carries it inside
    /// Result.
    /// </summary>
    public Task<EnterpriseDiscoveryDeliveryRecoveryAcceptance?> OfferDiscoveryDeliveryRecoveryAsync(EnterpriseDiscoveryDeliveryRecoveryOffer offer, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseDiscoveryDeliveryRecoveryAcceptance?>(Lease(offer.Completion.Lease.LeaseId, "discovery/delivery-recovery/offer"), offer, cancellationToken);
    public Task<EnterpriseDiscoveryResultAcceptance> SubmitRecoveredDiscoveryResultAsync(EnterpriseDiscoveryDeliveryRecoverySubmission submission, CancellationToken cancellationToken = default)
        => PostAsync<EnterpriseDiscoveryResultAcceptance>(Lease(submission.Result.Lease.LeaseId, "discovery/delivery-recovery/results"), submission, cancellationToken);

    /// <summary>Streams the bytes with the declared media type; the lease token, kind and SHA-256 travel as headers.</summary>
    public async Task UploadArtifactAsync(EnterpriseLeaseArtifactUploadRequest request, Stream content, CancellationToken cancellationToken = default)
    {
        // The caller's stream becomes the body as is; it is sent as it is read, without buffering.
        using var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(request.MediaType);
        // Setting the declared length makes the upload carry a Content-Length header instead of
        // being sent chunked.
        body.Headers.ContentLength = request.Length;
        // The artifact id is escaped into one segment; the response is disposed at once, because
        // only its success status matters.
        using var response = await SendAsync(HttpMethod.Put, Lease(request.LeaseId, "artifacts/" + Uri.EscapeDataString(request.ArtifactId)), body, message =>
        {
            // Lease token, kind and digest go on the request headers, not on the content headers.
            message.Headers.Add("X-Talletix-Lease-Token", request.LeaseToken);
            message.Headers.Add("X-Talletix-Artifact-Kind", request.Kind);
            message.Headers.Add("X-Talletix-Artifact-Sha256", request.Sha256);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The revision route comes from the tenant and lease passed in, not from the configured node
    /// route; parsing the reply is left to EnterpriseNodeClient.
    /// </summary>
    public async Task<EnterpriseLeaseWorkspaceRevisionPayload> ReadLeaseRevisionAsync(string tenantId, string leaseId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, _base + EnterpriseNodeClient.LeaseRevision(tenantId, leaseId), null, null, cancellationToken).ConfigureAwait(false);
        return await EnterpriseNodeClient.ReadLeaseRevisionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The response body is copied into destination, and the method returns the result of
    /// EnterpriseNodeClient.CopyAsync.
    /// </summary>
    public async Task<long> DownloadArtifactAsync(Talletix.Semantics.Catalog.WorkspaceRevisionKey key, Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionArtifactDescriptor descriptor,
        Stream destination, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, _base + EnterpriseNodeClient.Artifact(key, descriptor), null, null, cancellationToken).ConfigureAwait(false);
        return await EnterpriseNodeClient.CopyAsync(response, destination, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the lease id is escaped; the action is appended raw because actions such as
    /// "discovery/failure" carry their own slashes.
    /// </summary>
    private string Lease(string leaseId, string action) => _root + "leases/" + Uri.EscapeDataString(leaseId) + "/" + action;

    private async Task<T> PostAsync<T>(string route, object body, CancellationToken cancellationToken)
    {
        // Serializing with the runtime type writes the actual request's properties rather than
        // those of the declared object type.
        using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonOptions));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await SendAsync(HttpMethod.Post, route, content, null, cancellationToken).ConfigureAwait(false);
        try
        {
            // A JSON null reply deserializes to null and is rejected as empty; an unparseable or
            // empty body raises JsonException and is reported as malformed.
            return await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new EnterpriseNodeProtocolException("The control plane returned an empty response.");
        }
        catch (JsonException) { throw new EnterpriseNodeProtocolException("The control plane returned a malformed response."); }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string uri, HttpContent? content, Action<HttpRequestMessage>? headers, CancellationToken cancellationToken)
    {
        // The token is fetched for every request before it is built; a provider failure propagates
        // unchanged.
        string token = await tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(method, new Uri(uri)) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Per-call headers are added after Authorization, onto the same request.
        headers?.Invoke(request);
        HttpResponseMessage response;
        // ResponseHeadersRead returns as soon as headers arrive, so the body streams to the
        // caller; only HttpRequestException is wrapped, and cancellation propagates as is.
        try { response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException exception) { throw new EnterpriseNodeClientException(null, "The control plane could not be reached.", exception); }
        // On success, ownership of the response passes to the caller.
        if (response.IsSuccessStatusCode) return response;
        // A failing response is disposed before the throw; a 503 produces the message "The control
        // plane answered 503." with that status code attached.
        using (response)
            throw response.StatusCode == HttpStatusCode.Unauthorized
                ? new EnterpriseNodeClientAuthenticationException("The control plane rejected the node's access token.")
                : new EnterpriseNodeClientException(response.StatusCode, "The control plane answered " + (int)response.StatusCode + ".");
    }
}
