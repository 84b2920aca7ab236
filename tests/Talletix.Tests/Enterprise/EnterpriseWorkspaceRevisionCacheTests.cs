/*
 * Exercises the workspace revision artifact cache end to end against a control-plane server
 * started for each test. PrepareAsync publishes a lease revision and its exact closure, then
 * stores the blob bytes. It builds a cache over a temp directory, with a verifier backed by the
 * fixture's trust document, and returns a lease resolution identifying the closure. The tests call
 * EnsureRevisionAsync and check either a verified, held artifact or a refused download.
 * InitializeAsync must run first, because both the server and the HTTP client used by the cache's
 * source come from it.
 */
using Talletix.Enterprise.Bundles;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Stubs.EnterpriseControlPlane;
using Xunit;

namespace Talletix.Tests.Enterprise;

public sealed class EnterpriseWorkspaceRevisionCacheTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh key, a fresh
    /// revision and its own temp root.
    /// </summary>
    private readonly EnterpriseRevisionFixture _revision = new();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talletix-cache-" + Guid.NewGuid().ToString("N"));
    private EnterpriseControlPlaneStandIn _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _server = await EnterpriseControlPlaneStandIn.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        _revision.Dispose();
        // Deletion is recursive because the cache writes artifact files beneath this root.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public async Task A_lease_revision_is_downloaded_into_the_cache_and_its_lease_names_the_verified_files()
    {
        // The discovery worker downloads through its control-plane client, with a bearer token per request.
        var (cache, resolution) = await PrepareAsync(_revision.Content, new EnterpriseNodeControlPlaneClient(_http, new Token(),
            new EnterpriseNodeControlPlaneOptions(new Uri(_server.BaseUrl), "tenant-a", "node-1")));
        var prepared = await cache.EnsureRevisionAsync(resolution, DateTimeOffset.UtcNow);

        string path = prepared.Lease.GetArtifactPath(_revision.Blob);
        // The artifact path lies inside the cache's artifacts directory and holds exactly the
        // fixture content, so the lease points at a file the cache itself stored.
        Assert.StartsWith(cache.ArtifactsDirectory, path);
        Assert.Equal(_revision.Content, await File.ReadAllBytesAsync(path));
        Assert.Equal(_revision.RootBytes, prepared.Resolution.RootEnvelope);
        // An open lease holds the blob once. Disposing the lease releases the hold, and the second
        // dispose checks that repeating it still leaves the count at zero without throwing.
        Assert.Equal(1, cache.HoldCount(_revision.Blob.Sha256));
        await prepared.Lease.DisposeAsync();
        await prepared.Lease.DisposeAsync();
        Assert.Equal(0, cache.HoldCount(_revision.Blob.Sha256));
    }

    [Fact]
    public async Task Served_bytes_that_differ_from_the_closure_are_refused_and_not_cached()
    {
        var (cache, resolution) = await PrepareAsync("tampered"u8.ToArray());
        // The stored body does not hash to the descriptor's Sha256, so EnsureRevisionAsync throws
        // an integrity exception. The empty artifacts directory afterwards shows the rejected
        // bytes were not kept.
        await Assert.ThrowsAsync<EnterpriseNodeArtifactIntegrityException>(() => cache.EnsureRevisionAsync(resolution, DateTimeOffset.UtcNow));
        Assert.Empty(Directory.GetFiles(cache.ArtifactsDirectory));
    }

    /// <summary>
    /// When source is null, the cache downloads through the plain EnterpriseNodeClient; the first
    /// test passes the control-plane client instead.
    /// </summary>
    private async Task<(EnterpriseWorkspaceRevisionArtifactCache, EnterpriseLeaseWorkspaceRevisionResolution)> PrepareAsync(byte[] served, IEnterpriseWorkspaceRevisionSource? source = null)
    {
        // This same work-input digest goes into both the closure and the lease identity below.
        string inputSha = WorkspaceRevisionHash.Sha256("work-input"u8);
        // The closure binds the fixture's root digest, lists the single script held in the
        // fixture's standalone blob, and names that blob as its only artifact.
        var closure = new WorkspaceRevisionExactClosure(_revision.Envelope.Signature.RootSha256, inputSha,
            [new WorkspaceRevisionClosureEntry("scripts/main.js", "script-module", WorkspaceRevisionHash.Sha256(_revision.Content), _revision.Content.Length, _revision.Blob, -1)],
            [_revision.Blob]);
        byte[] closureBytes = WorkspaceRevisionCanonical.WriteExactClosure(closure);
        _server.PutLeaseRevision("tenant-a", "lease-1", _revision.RootBytes, closureBytes);
        // The stand-in stores under the SHA-256 of what it is given; a tampered body is stored under the expected name.
        if (served.SequenceEqual(_revision.Content)) _server.PutArtifact("tenant-a", "workspace-a", "rev-1", nameof(WorkspaceRevisionArtifactKind.StandaloneBlob), served);
        else _server.PutArtifactAs("tenant-a", "workspace-a", "rev-1", nameof(WorkspaceRevisionArtifactKind.StandaloneBlob), _revision.Blob.Sha256, served);

        var cache = new EnterpriseWorkspaceRevisionArtifactCache(_root, source ?? new EnterpriseNodeClient(_http));
        var store = WorkspaceRevisionRootTrustStore.Load(_revision.TrustDocumentUtf8());
        // The cache is initialized with the root verifier and the current time before any
        // EnsureRevisionAsync call.
        await cache.InitializeAsync(new StoreVerifier(store), DateTimeOffset.UtcNow);
        // The identity records the SHA-256 and length of the closure bytes, followed by the file
        // count, expanded bytes and artifact count. Here those are one file, Content.Length bytes
        // and one artifact.
        var identity = new WorkspaceRevisionLeaseClosureIdentity(closure.RevisionRootSha256, inputSha, WorkspaceRevisionHash.Sha256(closureBytes),
            closureBytes.Length, 1, _revision.Content.Length, 1);
        return (cache, new EnterpriseLeaseWorkspaceRevisionResolution("lease-1", "campaign-1", "batch-1", "unit-1", "extractor-1", "api",
            new WorkspaceRevisionKey("tenant-a", "workspace-a", "rev-1"), 1, identity));
    }

    private sealed class Token : IEnterpriseNodeAccessTokenProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult("node-token");
    }

    /// <summary>
    /// Adapts the trust store to the cache's verifier interface, passing on only the acceptance
    /// flag and the failure code.
    /// </summary>
    private sealed class StoreVerifier(WorkspaceRevisionRootTrustStore store) : IEnterpriseWorkspaceRevisionRootTrustVerifier
    {
        public EnterpriseWorkspaceRevisionRootTrustResult Verify(WorkspaceRevisionRootEnvelope envelope, DateTimeOffset now)
        {
            var result = store.VerifyRootEnvelope(envelope, now);
            return new(result.Accepted, result.FailureCode);
        }
    }
}
