/*
 * Keeps a node-local cache of workspace revision artifacts, checked against a root trust file, and
 * hands out cache leases for work leases granted by the enterprise control plane. StartAsync reads
 * the access token and the trust file, builds an authenticated HTTP client, a cache and a trust
 * verifier, then publishes them into shared fields under one lock. PrepareLeaseAsync reads those
 * fields under the same lock, asks the cache to ensure the leased revision, and checks the result
 * against the lease. StopAsync detaches and disposes everything, and GetSnapshot reports status
 * plus the last failure code recorded by any of these paths.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Enterprise.Bundles;
using Talletix.Enterprise.NodeClient;
using Talletix.Node;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Status view built by GetSnapshot; Enabled is derived from launch options alone, while the other
/// values come from the service's locked fields.
/// </summary>
public sealed record NodeEnterpriseWorkspaceRevisionCacheSnapshot(
    bool Enabled,
    bool Running,
    bool Ready,
    int TrustedKeyCount,
    DateTimeOffset? LastVerifiedAt,
    string? LastFailureCode);

/// <summary>
/// Outcome of PrepareLeaseAsync: Lease is set only when Accepted is true, and otherwise FailureCode
/// names the reason.
/// </summary>
internal sealed record NodeEnterpriseWorkspaceRevisionCacheOpenResult(
    bool Accepted,
    string FailureCode,
    EnterpriseWorkspaceRevisionCacheLease? Lease);

public sealed class NodeEnterpriseWorkspaceRevisionCacheService : IAsyncDisposable, IDisposable
{
    private readonly EnterpriseNodeLaunchOptions _launchOptions;
    private readonly NodeRuntimePaths _paths;
    private readonly NodeSettingsService _settings;
    private readonly NodeEnterpriseCredentialProvider _credentials;
    private readonly INodeEnterpriseHttpClientFactory _httpClientFactory;
    private readonly NodeActivityLogService _activity;
    /// <summary>
    /// _sync guards the mutable fields below except _started, which is changed through Interlocked
    /// and Volatile calls so StartAsync can claim it before any lock is taken.
    /// </summary>
    private readonly object _sync = new();
    private CancellationTokenSource? _cancellation;
    private HttpClient? _httpClient;
    private EnterpriseWorkspaceRevisionArtifactCache? _cache;
    private IEnterpriseWorkspaceRevisionRootTrustVerifier? _trustVerifier;
    private int _trustedKeyCount;
    private DateTimeOffset? _lastVerifiedAt;
    private string? _lastFailureCode;
    private bool _ready;
    private int _started;

    public NodeEnterpriseWorkspaceRevisionCacheService(
        EnterpriseNodeLaunchOptions launchOptions,
        NodeRuntimePaths paths,
        NodeSettingsService settings,
        NodeEnterpriseCredentialProvider credentials,
        INodeEnterpriseHttpClientFactory httpClientFactory,
        NodeActivityLogService activity)
    {
        _launchOptions = launchOptions;
        _paths = paths;
        _settings = settings;
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _activity = activity;
    }

    public NodeEnterpriseWorkspaceRevisionCacheSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // Uses the same three conditions that StartAsync checks, so a false Enabled means a
            // start would only record the disabled failure code.
            bool enabled = _launchOptions.EnterpriseControlPlaneEnabled &&
                           !_launchOptions.EnterpriseBrowserDiscoveryEnabled &&
                           !string.IsNullOrWhiteSpace(_launchOptions.EnterpriseWorkspaceRevisionTrustFile);
            return new NodeEnterpriseWorkspaceRevisionCacheSnapshot(
                enabled,
                Volatile.Read(ref _started) == 1,
                _ready,
                _trustedKeyCount,
                _lastVerifiedAt,
                _lastFailureCode);
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // This check comes before the start claim, so a disabled service never sets _started and
        // Running stays false.
        if (_launchOptions.EnterpriseBrowserDiscoveryEnabled ||
            !_launchOptions.EnterpriseControlPlaneEnabled ||
            string.IsNullOrWhiteSpace(_launchOptions.EnterpriseWorkspaceRevisionTrustFile))
        {
            lock (_sync) _lastFailureCode = "workspace-revision-cache-disabled";
            return;
        }
        // Only the caller that moves _started from 0 to 1 goes on; a concurrent or repeated call
        // returns at once without waiting for the first one to finish.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return;

        // The new resources are held in locals so the catch block can dispose them; they reach the
        // shared fields only after initialization succeeds.
        CancellationTokenSource? cancellation = null;
        HttpClient? httpClient = null;
        EnterpriseWorkspaceRevisionArtifactCache? cache = null;
        bool ready = false;
        try
        {
            string? token = await _credentials.ReadAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                // Returning here still runs the finally block, which releases the start claim
                // because ready is still false.
                SetUnavailable("control-plane-token");
                return;
            }

            byte[] trustBytes = await File.ReadAllBytesAsync(
                _launchOptions.EnterpriseWorkspaceRevisionTrustFile!,
                cancellationToken).ConfigureAwait(false);
            WorkspaceRevisionRootTrustStore trustStore =
                WorkspaceRevisionRootTrustStore.Load(trustBytes);

            httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            cache = new EnterpriseWorkspaceRevisionArtifactCache(
                ResolveCacheRoot(),
                new EnterpriseNodeClient(httpClient));
            var trustVerifier = new NodeRootTrustVerifier(trustStore);
            // The cache is initialized before any field is published, so PrepareLeaseAsync cannot
            // pick up a half-initialized cache.
            await cache.InitializeAsync(trustVerifier, DateTimeOffset.UtcNow, cancellationToken)
                .ConfigureAwait(false);

            lock (_sync)
            {
                // This linked source is the service-wide token that StopAsync cancels to abort
                // lease preparations still running; it is created inside the lock, after every
                // step that can throw.
                _cancellation = cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _httpClient = httpClient;
                _cache = cache;
                _trustVerifier = trustVerifier;
                _trustedKeyCount = trustStore.TrustedKeyCount;
                _lastVerifiedAt = DateTimeOffset.UtcNow;
                _lastFailureCode = null;
                _ready = true;
                ready = true;
            }
            _activity.Info(
                "Enterprise workspace-revision trust cache is ready with " +
                trustStore.TrustedKeyCount + " trusted exact keys.",
                "Enterprise");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught and reaches the caller; any other failure is turned into
            // a short code, and the client and cache built so far are disposed.
            SetUnavailable(FailureCode(exception));
            httpClient?.Dispose();
            if (cache is not null) await cache.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Releasing the claim on every unsuccessful path lets a later StartAsync try again;
            // after success it stays 1 until StopAsync.
            if (!ready) Volatile.Write(ref _started, 0);
        }
    }

    internal async Task<NodeEnterpriseWorkspaceRevisionCacheOpenResult> PrepareLeaseAsync(
        EnterpriseLeaseGrant lease,
        CancellationToken cancellationToken)
    {
        // A lease without a workspace, a revision or a closure is rejected before the cache is
        // touched.
        if (string.IsNullOrWhiteSpace(lease.WorkspaceId) ||
            string.IsNullOrWhiteSpace(lease.RevisionId) ||
            lease.WorkspaceRevisionClosure is null)
        {
            return Reject("workspace-revision-destination");
        }

        CancellationTokenSource? serviceCancellation;
        EnterpriseWorkspaceRevisionArtifactCache? cache;
        // The cache and token source are copied under the lock and used outside it, so a long
        // download never holds _sync; if StopAsync clears the fields meanwhile, the linked token
        // is cancelled instead.
        lock (_sync)
        {
            cache = _cache;
            serviceCancellation = _cancellation;
            if (cache is null || serviceCancellation is null || !_ready)
                return Reject("workspace-revision-cache-unavailable");
        }

        // Either the caller's token or StopAsync cancels the preparation.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            serviceCancellation.Token,
            cancellationToken);
        // The revision key takes the tenant from launch options, not from the lease.
        var resolution = new EnterpriseLeaseWorkspaceRevisionResolution(
            lease.LeaseId!,
            lease.CampaignId!,
            lease.BatchId!,
            lease.WorkUnitId!,
            lease.ExtractorId!,
            lease.ExecutionFamily!,
            new WorkspaceRevisionKey(_launchOptions.EnterpriseTenantId, lease.WorkspaceId, lease.RevisionId),
            lease.AttemptNumber,
            lease.WorkspaceRevisionClosure);
        try
        {
            var prepared = await cache.EnsureRevisionAsync(
                    resolution,
                    DateTimeOffset.UtcNow,
                    linked.Token)
                .ConfigureAwait(false);
            // The resolution the cache returns must match the lease field by field; on a mismatch
            // the prepared lease is not handed out.
            if (!MatchesLease(lease, prepared.Resolution))
                return Reject("workspace-revision-resolution-mismatch");
            lock (_sync)
            {
                _lastVerifiedAt = DateTimeOffset.UtcNow;
                _lastFailureCode = null;
            }
            return new NodeEnterpriseWorkspaceRevisionCacheOpenResult(
                true,
                EnterpriseWorkspaceRevisionArtifactCache.FailureNone,
                prepared.Lease);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            string code = FailureCode(exception);
            lock (_sync) _lastFailureCode = code;
            _activity.Warn(
                "Enterprise workspace-revision cache preparation failed (" + code + ").",
                "Enterprise");
            return new NodeEnterpriseWorkspaceRevisionCacheOpenResult(
                false,
                code,
                null);
        }
    }

    /// <summary>
    /// Fields are cleared under the lock first, so GetSnapshot and PrepareLeaseAsync see an
    /// unavailable service at once, and cancellation and disposal run outside the lock. The cache
    /// is disposed before the HttpClient its node client was built on, and _started is reset last
    /// so StartAsync can run again. On a service that never started, it only clears empty fields
    /// and resets the claim.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        EnterpriseWorkspaceRevisionArtifactCache? cache;
        HttpClient? httpClient;
        lock (_sync)
        {
            cancellation = _cancellation;
            cache = _cache;
            httpClient = _httpClient;
            _cancellation = null;
            _cache = null;
            _httpClient = null;
            _trustVerifier = null;
            _ready = false;
        }
        cancellation?.Cancel();
        if (cache is not null) await cache.DisposeAsync().ConfigureAwait(false);
        httpClient?.Dispose();
        cancellation?.Dispose();
        Volatile.Write(ref _started, 0);
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    /// <summary>
    /// Blocks the calling thread until the asynchronous stop completes.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private string ResolveCacheRoot()
    {
        // The cache sits at a fixed subpath of the full app data path, and EnsureContained rejects
        // the result if path normalization carries it outside that root.
        string root = Path.GetFullPath(_paths.AppDataPath);
        string candidate = Path.GetFullPath(Path.Combine(root, "enterprise", "workspace-revision-cache", "mvp"));
        EnsureContained(root, candidate);
        return candidate;
    }

    /// <summary>
    /// Identifiers compare ordinally, so a case difference counts as a mismatch; the closure is
    /// compared with ==, and the tenant part of the key is not compared.
    /// </summary>
    private static bool MatchesLease(EnterpriseLeaseGrant lease, EnterpriseLeaseWorkspaceRevisionResolution resolution)
        => string.Equals(resolution.LeaseId, lease.LeaseId, StringComparison.Ordinal) &&
           string.Equals(resolution.CampaignId, lease.CampaignId, StringComparison.Ordinal) &&
           string.Equals(resolution.BatchId, lease.BatchId, StringComparison.Ordinal) &&
           string.Equals(resolution.WorkUnitId, lease.WorkUnitId, StringComparison.Ordinal) &&
           string.Equals(resolution.Key.WorkspaceId, lease.WorkspaceId, StringComparison.Ordinal) &&
           string.Equals(resolution.Key.RevisionId, lease.RevisionId, StringComparison.Ordinal) &&
           string.Equals(resolution.ExtractorId, lease.ExtractorId, StringComparison.Ordinal) &&
           string.Equals(resolution.ExecutionFamily, lease.ExecutionFamily, StringComparison.Ordinal) &&
           resolution.AttemptNumber == lease.AttemptNumber &&
           resolution.Closure == lease.WorkspaceRevisionClosure;

    /// <summary>
    /// Records the code for GetSnapshot and logs a warning; used when checks fail around the cache
    /// call rather than inside it.
    /// </summary>
    private NodeEnterpriseWorkspaceRevisionCacheOpenResult Reject(string code)
    {
        lock (_sync) _lastFailureCode = code;
        _activity.Warn(
            "Enterprise workspace-revision cache preparation failed (" + code + ").",
            "Enterprise");
        return new NodeEnterpriseWorkspaceRevisionCacheOpenResult(false, code, null);
    }

    /// <summary>
    /// Marks the service not ready and records why; only StartAsync calls it.
    /// </summary>
    private void SetUnavailable(string code)
    {
        lock (_sync)
        {
            _ready = false;
            _lastFailureCode = code;
        }
        _activity.Warn(
            "Enterprise workspace-revision cache initialization failed (" + code + ").",
            "Enterprise");
    }

    /// <summary>
    /// Arms are tried top to bottom, so a client exception with status 403 or 429 maps to forbidden
    /// or rate-limited before the generic client arm turns any other status into
    /// workspace-revision-transport; any exception type not listed ends as
    /// workspace-revision-cache-invalid.
    /// </summary>
    private static string FailureCode(Exception exception) => exception switch
    {
        EnterpriseNodeClientAuthenticationException => "authentication",
        EnterpriseNodeClientException { StatusCode: System.Net.HttpStatusCode.Forbidden } => "forbidden",
        EnterpriseNodeClientException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => "rate-limited",
        EnterpriseNodeWorkspaceRevisionIntegrityException => "workspace-revision-integrity",
        EnterpriseNodeClientException => "workspace-revision-transport",
        IOException or UnauthorizedAccessException => "workspace-revision-cache-io",
        _ => "workspace-revision-cache-invalid"
    };

    private static readonly JsonSerializerOptions TrustJsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 32,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Adapts the root trust store to the cache's verifier interface, copying only the accepted
    /// flag and failure code into the cache's result type.
    /// </summary>
    private sealed class NodeRootTrustVerifier : IEnterpriseWorkspaceRevisionRootTrustVerifier
    {
        private readonly WorkspaceRevisionRootTrustStore _trustStore;

        public NodeRootTrustVerifier(WorkspaceRevisionRootTrustStore trustStore)
        {
            _trustStore = trustStore;
        }

        public EnterpriseWorkspaceRevisionRootTrustResult Verify(
            WorkspaceRevisionRootEnvelope envelope,
            DateTimeOffset now)
        {
            WorkspaceRevisionRootTrustResult result = _trustStore.VerifyRootEnvelope(envelope, now);
            return new EnterpriseWorkspaceRevisionRootTrustResult(
                result.Accepted,
                result.FailureCode);
        }
    }

    private static void EnsureContained(string root, string candidate)
    {
        // The root is given exactly one trailing separator, so for a root of /data/app the prefix
        // is /data/app/ and a sibling such as /data/appx does not pass.
        string normalizedRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The comparison ignores case only on Windows, where the file system usually does the
        // same.
        if (!Path.GetFullPath(candidate).StartsWith(
            normalizedRoot,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Enterprise workspace-revision cache escaped the Node-owned root.");
        }
    }
}
