/*
 * Exercises the node control-plane client against a server started for each test: heartbeat, lease
 * acquisition, renewal, completion and refusals. A lease exists only after a test offers a grant
 * to the server and then acquires it. The acquired lease id and token are carried into every
 * renewal and completion request. Token returns a fixed access token, so Client("") shows how the
 * client reacts to an empty one.
 */
using System.Text.Json;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
using Talletix.Stubs.EnterpriseControlPlane;
using Xunit;

namespace Talletix.Tests.Enterprise;

public sealed class EnterpriseNodeControlPlaneClientTests : IAsyncLifetime
{
    private EnterpriseControlPlaneStandIn _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _server = await EnterpriseControlPlaneStandIn.StartAsync();
        _http = new HttpClient();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task A_node_heartbeats_then_takes_renews_and_completes_a_lease()
    {
        var client = Client("node-token");
        var record = await client.RecordHeartbeatAsync(new EnterpriseNodeHeartbeat("tenant-a", "node-1", "runtime-1", "node", ["api"], ["http.read"], 1, 0,
            DateTimeOffset.UtcNow, 3, "api-leases", true, true));
        // The heartbeat's protocol version 3 comes back in the node record, and the node is marked
        // online.
        Assert.Equal(("tenant-a", "node-1", "online", 3), (record.TenantId, record.NodeId, record.State, record.ProtocolVersion));

        _server.OfferLease(JsonSerializer.SerializeToNode(Grant("lease-1"), JsonSerializerOptions.Web)!.AsObject());
        var page = await client.AcquireLeasesAsync(new EnterpriseLeaseAcquireRequest("tenant-a", "node-1", ["http.read"], 1, 120));
        var grant = Assert.Single(page.Leases);
        Assert.Equal(1, page.GrantedCount);
        Assert.Equal(("lease-1", "unit-1", "api"), (grant.LeaseId, grant.WorkUnitId, grant.ExecutionFamily));
        // The server issues a fresh lease token with the acquisition, and later requests must
        // quote it.
        Assert.Equal(32, grant.LeaseToken.Length);

        var renewal = new EnterpriseLeaseHeartbeatRequest("tenant-a", "node-1", grant.LeaseId, grant.LeaseToken, 300);
        var renewed = await client.HeartbeatLeaseAsync(renewal);
        Assert.True(renewed.Accepted);
        // The renewal asked for 300 seconds; checking only for more than 200 leaves room for
        // elapsed request time.
        Assert.True(renewed.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(200));

        var completion = new EnterpriseLeaseCompletionRequest("tenant-a", "node-1", grant.LeaseId, grant.LeaseToken, "node-1/lease-1/1", true, new string('a', 64), 3, null);
        var completed = await client.CompleteLeaseAsync(completion);
        // The same completion is sent twice; the second is accepted as an idempotent replay rather
        // than refused.
        var replayed = await client.CompleteLeaseAsync(completion);
        Assert.True(completed.Accepted && !completed.IdempotentReplay);
        Assert.True(replayed.Accepted && replayed.IdempotentReplay);
        Assert.False(_server.IsLeaseActive("lease-1"));
        // Completion ends the lease, so a renewal with the once-valid token is refused.
        Assert.False((await client.HeartbeatLeaseAsync(renewal)).Accepted);
    }

    [Fact]
    public async Task A_wrong_lease_token_is_refused_and_a_missing_access_token_raises_an_authentication_error()
    {
        _server.OfferLease(JsonSerializer.SerializeToNode(Grant("lease-2"), JsonSerializerOptions.Web)!.AsObject());
        var grant = Assert.Single((await Client("node-token").AcquireLeasesAsync(new EnterpriseLeaseAcquireRequest("tenant-a", "node-1", ["http.read"], 1, 120))).Leases);

        var forged = await Client("node-token").HeartbeatLeaseAsync(new EnterpriseLeaseHeartbeatRequest("tenant-a", "node-1", grant.LeaseId, "not-the-token", 120));
        // A wrong lease token yields a refused answer with no expiry instead of an exception.
        Assert.Equal((false, "unavailable"), (forged.Accepted, forged.State));
        Assert.Null(forged.ExpiresAt);

        // An empty access token raises an authentication exception rather than returning a refused
        // result.
        await Assert.ThrowsAsync<EnterpriseNodeClientAuthenticationException>(() =>
            Client("").HeartbeatLeaseAsync(new EnterpriseLeaseHeartbeatRequest("tenant-a", "node-1", grant.LeaseId, grant.LeaseToken, 120)));
    }

    private EnterpriseNodeControlPlaneClient Client(string token) =>
        new(_http, new Token(token), new EnterpriseNodeControlPlaneOptions(new Uri(_server.BaseUrl), "tenant-a", "node-1"));

    /// <summary>
    /// Most optional grant fields are null and both times are default, since these tests only read
    /// the lease id, unit and family.
    /// </summary>
    private static EnterpriseLeaseGrant Grant(string leaseId) => new(leaseId, null!, "campaign-1", "batch-1", "unit-1", "workspace-a", "rev-1", "extractor-1", "api",
        ["http.read"], null, "example.com", null, null, null, null, null, 1, default, default);

    private sealed class Token(string value) : IEnterpriseNodeAccessTokenProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(value);
    }
}
