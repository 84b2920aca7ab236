/*
 * Drives delivery of a spooled discovery result to a local control-plane server, from lease
 * acquisition through recovery and completion reconciliation. Each test first acquires a lease by
 * offering a grant built from the shared fixture's work and closure. It then writes a sealed
 * result into a DiscoveryResultSpool through the same stream writer the processing tests use.
 * Finally it calls RecoverAsync and reads the completion receipt. InitializeAsync creates the
 * server, HTTP client and node client, and DisposeAsync releases them together with the temporary
 * directory.
 */
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Stubs.EnterpriseControlPlane;
using Xunit;

namespace Talletix.Tests.Discovery;

public sealed class DiscoveryResultDeliveryTests : IAsyncLifetime
{
    /// <summary>
    /// Already a complete schema, so the fixture takes it as is.
    /// </summary>
    private const string Listing = """{"type":"array","items":{"type":"object","properties":{"url":{"type":"string","format":"uri"}},"required":["url"]}}""";
    private readonly TemporaryDirectory _directory = new();
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own fixture and
    /// temporary directory.
    /// </summary>
    private readonly DiscoveryFixture _fixture = new(Listing);
    private EnterpriseControlPlaneStandIn _server = null!;
    private HttpClient _http = null!;
    private EnterpriseNodeControlPlaneClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await EnterpriseControlPlaneStandIn.StartAsync();
        _http = new HttpClient();
        // The tenant must be "tenant-1" to match the tenant in the fixture's revision key and in
        // the lease requests.
        _client = new(_http, new Token(), new EnterpriseNodeControlPlaneOptions(new Uri(_server.BaseUrl), "tenant-1", "node-1"));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        _directory.Dispose();
    }

    [Fact]
    public async Task A_sealed_spooled_result_is_delivered_under_a_recovery_grant_and_its_completion_reconciles()
    {
        var lease = await AcquireAsync("lease-1");
        using var spool = new DiscoveryResultSpool(Path.Combine(_directory.Path, "spool"), new LocalStateFiles());
        var head = await SpoolAsync(spool, 130);

        var outcome = await new DiscoveryResultDelivery(spool, _client).RecoverAsync(lease, _fixture.Work, 1);
        // The 130 records arrive in 2 packets, consistent with batches of at most 128 (128 + 2),
        // and all 130 are acknowledged.
        Assert.Equal(("accepted", 2, 130L), (outcome.Status, outcome.PacketsSubmitted, outcome.AcknowledgedRecords));

        // Quotes the seal hash from the spooled head and the record count as the string "130".
        var request = new EnterpriseDiscoveryCompletionRequest(lease, _fixture.Work, 1, head.SealSha256!, "130");
        var receipt = await _client.ReadDiscoveryCompletionAsync(request);
        Assert.True(receipt.Reconciled && receipt.Matches(request));
        // The retained receipt must read back equal to the one the server returned.
        await spool.RetainCompletionAsync(request, receipt);
        Assert.Equal(receipt, await spool.ReadCompletionAsync(request));

        // Offering again finds the result already sealed and submits nothing.
        var again = await new DiscoveryResultDelivery(spool, _client).RecoverAsync(lease, _fixture.Work, 1);
        Assert.Equal(("accepted", 0), (again.Status, again.PacketsSubmitted));
    }

    [Fact]
    public async Task A_lease_that_is_not_held_gets_no_recovery_grant_and_its_completion_stays_unreconciled()
    {
        // with replaces only the token, so the lease id is real but the token differs from the one
        // the server issued.
        var lease = await AcquireAsync("lease-2") with { LeaseToken = "not-the-token" };
        using var spool = new DiscoveryResultSpool(Path.Combine(_directory.Path, "spool"), new LocalStateFiles());
        var head = await SpoolAsync(spool, 3);

        var outcome = await new DiscoveryResultDelivery(spool, _client).RecoverAsync(lease, _fixture.Work, 1);
        Assert.Equal(("lease-denied", 0), (outcome.Status, outcome.PacketsSubmitted));
        var request = new EnterpriseDiscoveryCompletionRequest(lease, _fixture.Work, 1, head.SealSha256!, "3");
        var receipt = await _client.ReadDiscoveryCompletionAsync(request);
        Assert.Equal("lease-denied", receipt.Status);
        // Even a denied receipt still matches the request it answers.
        Assert.True(receipt.Matches(request));
    }

    private async Task<EnterpriseLeaseAuthorizationRequest> AcquireAsync(string leaseId)
    {
        var now = DateTimeOffset.UtcNow;
        // The closure identity reuses the fixture's root, work-input hash, file count, expanded
        // bytes and artifact count, so the granted lease describes the same closure as the work.
        var grant = new EnterpriseLeaseGrant(leaseId, null!, "campaign-1", "batch-1", "unit-1", "workspace-1", "revision-1",
            DiscoveryFixture.ExtractorId, "api", EnterpriseDiscoveryWorkContract.RequiredCapabilities("api"), null, "example.com", null, null, _fixture.Work, null,
            new WorkspaceRevisionLeaseClosureIdentity(_fixture.Work.RevisionRootSha256, _fixture.Closure.WorkInputSha256, new string('d', 64), 1024,
                _fixture.Closure.FileCount, _fixture.Closure.ExpandedBytes, _fixture.Closure.Artifacts.Count), 1, now, now);
        _server.OfferLease(JsonSerializer.SerializeToNode(grant, JsonSerializerOptions.Web)!.AsObject());
        // Asks for exactly the capabilities the api family requires, with room for one lease.
        var page = await _client.AcquireLeasesAsync(new("tenant-1", "node-1", [.. EnterpriseDiscoveryWorkContract.RequiredCapabilities("api")], 1, 120));
        var granted = Assert.Single(page.Leases);
        Assert.True(EnterpriseDiscoveryWorkContract.MatchesLease("tenant-1", granted));
        return new("tenant-1", "node-1", granted.LeaseId, granted.LeaseToken);
    }

    private async Task<EnterpriseDiscoveryResultCheckpoint> SpoolAsync(DiscoveryResultSpool spool, int count)
    {
        var writer = await DiscoveryResultStreamWriter.CreateAsync(spool, _fixture.Validator(), _fixture.Work, 1);
        for (var i = 0; i < count; i++) await writer.AppendAsync(Encoding.UTF8.GetBytes($$"""{"url":"https://example.com/{{i}}"}"""));
        // Returns the sealed checkpoint, whose SealSha256 feeds the completion requests.
        return (await writer.FinishAsync(DiscoveryFixture.Header(count), sourceObserved: true)).Checkpoint!;
    }

    private sealed class Token : IEnterpriseNodeAccessTokenProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult("node-token");
    }
}
