/*
 * Publishes a signed workspace revision to an Enterprise HTTP API and checks every publication and
 * artifact receipt against figures verified locally. InspectAsync validates the trust document,
 * verifies the root envelope against its keys at the current UTC time, then walks the artifact
 * graph through the resolver to get counts and byte totals. PublishAsync checks scope and
 * confirmation and runs that inspection before any request. It then PUTs the canonical root and,
 * unless the staged state stops it, walks the graph again uploading each distinct artifact before
 * POSTing a finalize request. All requests pass through SendAsync, which adds a bearer token,
 * bounds time and response size, and maps failures to authoring exceptions.
 */
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Enterprise.Bundles;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Talletix.Workspace.Authoring.Http;

/// <summary>Client for signed workspace revision publication with exact artifact reconciliation.</summary>
public sealed class EnterpriseWorkspaceRevisionPublicationClient
{
    /// <summary>
    /// Web defaults give camelCase names, and case-sensitive matching means response properties
    /// must use exactly that spelling; JSON nested deeper than 16 levels fails to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 16, PropertyNameCaseInsensitive = false };
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly IWorkspaceOperatorCredentialProvider _credentials;

    /// <summary>Creates a client for an HTTPS Enterprise API base URI (plain HTTP only on literal loopback).</summary>
    public EnterpriseWorkspaceRevisionPublicationClient(
        HttpClient http,
        Uri baseUri,
        IWorkspaceOperatorCredentialProvider credentials)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentNullException.ThrowIfNull(credentials);
        if (!baseUri.IsAbsoluteUri || baseUri.UserInfo.Length != 0 || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0 ||
            (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !IPAddress.TryParse(baseUri.Host, out IPAddress? host) || !IPAddress.IsLoopback(host))))
            throw new ArgumentException("The Enterprise API URI must use HTTPS outside literal loopback development.");
        _http = http;
        _credentials = credentials;
        // Any trailing slashes are collapsed to exactly one so relative routes append instead of
        // replacing the last segment: a base ending in /v1 would otherwise resolve api/... in
        // place of v1.
        _baseUri = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/");
    }

    /// <summary>Verifies the pinned root and its transitive artifact bytes without contacting Enterprise.</summary>
    public static async ValueTask<WorkspaceRevisionPublicationVerification> InspectAsync(
        WorkspaceRevisionRootEnvelope envelope,
        WorkspaceRevisionTrustDocument trust,
        WorkspaceRevisionArtifactAsyncResolver resolve,
        CancellationToken cancellationToken = default)
    {
        // A non-empty list from Validate rejects the document before any key store is built from
        // it.
        if (trust.Validate().Count != 0) throw new WorkspaceAuthoringConflictException("The public revision trust document is invalid.");
        WorkspaceRevisionRootTrustResult trustResult = new WorkspaceRevisionRootTrustStore(trust.Keys).VerifyRootEnvelope(envelope, DateTimeOffset.UtcNow);
        if (!trustResult.Accepted) throw new WorkspaceAuthoringConflictException("The signed release is not trusted (" + trustResult.FailureCode + ").");
        // The returned verification carries the logical file count, byte totals and artifact
        // counts that RequireReceipt later demands the server echo.
        return await WorkspaceRevisionPublicationGraphVerifier.VerifyAsync(envelope.Root, resolve.Invoke, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stages the signed root, uploads each distinct verified artifact, and finalizes the publication.</summary>
    public async ValueTask<WorkspaceRevisionPublicationReceipt> PublishAsync(
        WorkspaceAuthoringScope scope,
        string confirmedRootSha256,
        WorkspaceRevisionRootEnvelope envelope,
        WorkspaceRevisionTrustDocument trust,
        WorkspaceRevisionArtifactAsyncResolver resolve,
        CancellationToken cancellationToken = default)
    {
        scope.Validate();
        WorkspaceRevisionHash.RequireSha256(confirmedRootSha256);
        // Requiring the signature's root digest to equal confirmedRootSha256 ensures the caller
        // confirmed exactly this signed root, not just a matching tenant and workspace.
        if (envelope.Root.TenantId != scope.TenantId || envelope.Root.WorkspaceId != scope.WorkspaceId || envelope.Signature.RootSha256 != confirmedRootSha256)
            throw new WorkspaceAuthoringConflictException("The reviewed root does not match the exact publication scope and confirmation.");
        // Trust and graph verification complete before any network call, so an untrusted or
        // incomplete release is never staged.
        WorkspaceRevisionPublicationVerification verification = await InspectAsync(envelope, trust, resolve, cancellationToken).ConfigureAwait(false);
        WorkspaceRevisionKey key = new(scope.TenantId!, scope.WorkspaceId!, envelope.Root.RevisionId);
        // Each identifier is escaped as one segment, and the trailing slash lets the root,
        // artifacts and finalize suffixes append to this publication path.
        string route = $"api/enterprise/tenants/{Escape(key.TenantId)}/workspaces/{Escape(key.WorkspaceId)}/revisions/{Escape(key.RevisionId)}/publication/";
        using ByteArrayContent rootContent = new(WorkspaceRevisionCanonical.WriteRootEnvelope(envelope));
        rootContent.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.talletix.enterprise.workspace-revision-root");
        WorkspaceRevisionPublicationReceipt staged = await SendAsync<WorkspaceRevisionPublicationReceipt>(HttpMethod.Put, route + "root", rootContent, null, cancellationToken).ConfigureAwait(false);
        RequireReceipt(staged, key, confirmedRootSha256, verification);
        // An abandoned publication is not retried here; the exception stops before any artifact
        // upload.
        if (staged.State == "abandoned") throw new WorkspaceAuthoringConflictException("This publication is quarantined; use its governed recovery control before retrying.");
        // An already eligible publication is returned as is, so repeating a finished publish
        // uploads nothing.
        if (staged.State == "eligible") return staged;

        // Tracks uploaded descriptors by equality so a descriptor reached more than once in the
        // graph is sent only once.
        HashSet<WorkspaceRevisionArtifactDescriptor> uploaded = [];
        // The graph is walked a second time with a callback that resolves, re-verifies and
        // uploads, so bytes are checked again rather than trusting the earlier inspection pass.
        await WorkspaceRevisionPublicationGraphVerifier.VerifyAsync(envelope.Root, async (descriptor, token) =>
        {
            ReadOnlyMemory<byte> bytes = await resolve(descriptor, token).ConfigureAwait(false);
            WorkspaceRevisionCanonical.VerifyArtifact(descriptor, bytes.Span);
            // A repeat descriptor still returns its bytes to the verifier but skips the PUT.
            if (!uploaded.Add(descriptor)) return bytes;
            using ReadOnlyMemoryContent content = new(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(WorkspaceRevisionArtifactStorageContract.MediaType(descriptor.Kind));
            // The headers bind each upload to the confirmed root digest and the descriptor's
            // logical file count, formatted with the invariant culture so digits never vary by
            // locale.
            ArtifactReceipt receipt = await SendAsync<ArtifactReceipt>(HttpMethod.Put, route + "artifacts/" + WorkspaceRevisionArtifactStorageContract.KindToken(descriptor.Kind) + "/" + descriptor.Sha256, content,
                request => { request.Headers.Add("X-Talletix-Workspace-Revision-Root-Sha256", confirmedRootSha256); request.Headers.Add("X-Talletix-Workspace-Revision-Logical-File-Count", descriptor.LogicalFileCount.ToString(System.Globalization.CultureInfo.InvariantCulture)); }, token).ConfigureAwait(false);
            // An artifact receipt must echo the same key, root digest and descriptor and report
            // the verified state, or the publish stops as inconsistent.
            if (receipt.Key != key || receipt.RootSha256 != confirmedRootSha256 || receipt.Descriptor != descriptor || receipt.State != "verified")
                throw InvalidResponse();
            return bytes;
        }, cancellationToken).ConfigureAwait(false);
        using JsonContent finalization = JsonContent.Create(new { RootSha256 = confirmedRootSha256, staged.EligibilityRevision }, options: JsonOptions);
        WorkspaceRevisionPublicationReceipt finalized = await SendAsync<WorkspaceRevisionPublicationReceipt>(HttpMethod.Post, route + "finalize", finalization, null, cancellationToken).ConfigureAwait(false);
        RequireReceipt(finalized, key, confirmedRootSha256, verification);
        // The eligibility revision must strictly increase: with a staged value of 3, a finalized
        // receipt reporting 3 is rejected.
        if (finalized.State != "eligible" || finalized.EligibilityRevision <= staged.EligibilityRevision) throw InvalidResponse();
        return finalized;
    }

    /// <summary>
    /// The artifact count must equal the sum of the three verified kinds; for example 2 catalog
    /// artifacts, 5 content packs and 1 standalone blob require a receipt count of 8.
    /// </summary>
    private static void RequireReceipt(WorkspaceRevisionPublicationReceipt receipt, WorkspaceRevisionKey key, string digest, WorkspaceRevisionPublicationVerification verification)
    {
        if (receipt.Key != key || receipt.RootSha256 != digest || !WorkspaceRevisionPublicationStates.IsKnown(receipt.State) || receipt.EligibilityRevision < 0 ||
            receipt.LogicalFileCount != verification.LogicalFileCount || receipt.ExpandedBytes != verification.ExpandedBytes || receipt.StoredBytes != verification.StoredBytes ||
            receipt.ArtifactCount != verification.CatalogArtifactCount + verification.ContentPackCount + verification.StandaloneBlobCount)
            throw InvalidResponse();
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, HttpContent content, Action<HttpRequestMessage>? headers, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // The token is fetched under the linked token, so the 60-second limit also covers
        // credential acquisition.
        string credential = await _credentials.GetAccessTokenAsync(linked.Token).ConfigureAwait(false);
        using HttpRequestMessage request = new(method, new Uri(_baseUri, route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        request.Content = content;
        headers?.Invoke(request);
        // Authoring exceptions and cancellations, including the 60-second timeout, propagate
        // unchanged; any other failure such as a transport or JSON error is wrapped as
        // unavailable.
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // A declared length above 16 MiB (16 × 1024 × 1024 bytes) is rejected before any
                // body is read.
                if (response.Content.Headers.ContentLength is > 16777216) throw InvalidResponse();
                using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
                using MemoryStream buffer = new();
                byte[] chunk = new byte[81920];
                // The same 16 MiB cap is enforced while copying, so a missing or understated
                // Content-Length cannot bypass it.
                while (await stream.ReadAsync(chunk, linked.Token).ConfigureAwait(false) is int count and > 0)
                {
                    if (buffer.Length + count > 16777216) throw InvalidResponse();
                    buffer.Write(chunk, 0, count);
                }
                T? result = JsonSerializer.Deserialize<T>(buffer.ToArray(), JsonOptions);
                // A JSON null body deserializes to null and is treated as an invalid response.
                return result ?? throw InvalidResponse();
            }
            // A token that changed since the request was sent means the session changed meanwhile,
            // so the failure is reported as unauthorized whatever the status code.
            string token = await _credentials.GetAccessTokenAsync(linked.Token).ConfigureAwait(false);
            if (!string.Equals(credential, token, StringComparison.Ordinal))
                throw new WorkspaceAuthoringUnauthorizedException("This operation needs a newly authenticated operator session.", credential);
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized: throw new WorkspaceAuthoringUnauthorizedException("This operation needs a newly authenticated operator session.", credential);
                case HttpStatusCode.Forbidden: throw new WorkspaceAuthoringForbiddenException("The authenticated operator is not authorized for this exact revision publication.");
                case HttpStatusCode.Conflict: throw new WorkspaceAuthoringConflictException("The publication changed or its retained byte-exact content conflicts with this request.");
                // Every other non-success status, including server errors, is reported as
                // unavailable so the caller can retry the idempotent request.
                default: throw new WorkspaceAuthoringUnavailableException("The governed Enterprise publication log did not acknowledge this idempotent request.");
            }
        }
        catch (Exception error) when (error is WorkspaceAuthoringException or OperationCanceledException) { throw; }
        catch (Exception error) { throw new WorkspaceAuthoringUnavailableException("The governed Enterprise publication log did not acknowledge this idempotent request.", error); }
    }

    /// <summary>
    /// EscapeDataString also encodes slashes, so an identifier cannot add path segments to the
    /// route.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
    private static WorkspaceAuthoringUnavailableException InvalidResponse() => new("Publication response was unavailable or inconsistent. Retry the same signed release and confirmation to reconcile its exact identity.");
    /// <summary>
    /// Shape of the JSON body returned by each artifact PUT, checked field by field against the
    /// expected key, root and descriptor.
    /// </summary>
    private sealed record ArtifactReceipt(WorkspaceRevisionKey Key, string RootSha256, WorkspaceRevisionArtifactDescriptor Descriptor, string State);
}
