/*
 * Tests the Windows discovery worker against a control-plane server started for each test, with an
 * access token provider that always returns node-token. The first test seals a five-record
 * discovery result into the spool and leaves it staged in recovery custody. It then runs the node
 * runner so that the worker delivers the staged result and afterwards suspends for review. The
 * second test offers a lease and checks that the lifecycle claims it into custody before failing
 * to prepare the revision. BrowserStage builds the shared data for both tests, and Offer and
 * AcquireAsync publish and claim the resulting work.
 */
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Enterprise.Node;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Stubs.EnterpriseControlPlane;
using Xunit;

namespace Talletix.Tests.EnterpriseNode;

public sealed class DiscoveryWorkerTests : IAsyncLifetime
{
    private const string ExtractorId = "acme.listings";
    /// <summary>
    /// A fresh directory is created for each test instance. DisposeAsync removes it and ignores an
    /// IOException during deletion, so cleanup cannot fail the test.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tx-enode-discovery-").FullName;
    private EnterpriseControlPlaneStandIn _server = null!;
    private HttpClient _http = null!;
    private EnterpriseNodeControlPlaneClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await EnterpriseControlPlaneStandIn.StartAsync();
        _http = new HttpClient();
        // The client acts for tenant-1 and node-1, the same pair that every lease, storage and
        // worker below uses.
        _client = new(_http, new Token(), new EnterpriseNodeControlPlaneOptions(new Uri(_server.BaseUrl), "tenant-1", "node-1"));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Runner_DeliversARetainedSealedResult_ThenStopsForReviewWithoutABrowserRuntime()
    {
        var (work, stage, closure, input, output) = BrowserStage();
        var grant = await AcquireAsync(work, closure);
        // DPAPI exists only on Windows; the custody entry is sealed by a reversible stand-in here.
        var storage = new WindowsDiscoveryRecoveryStorage(Path.Combine(_root, "discovery"), "tenant-1", "node-1", bytes => [.. bytes.Reverse()], bytes => [.. bytes.Reverse()]);
        EnterpriseDiscoveryResultCheckpoint sealedHead;
        // TryCreate builds the validator from the work, stage and closure together with the input
        // and output schemas. The test requires it to succeed before any record is written.
        Assert.True(EnterpriseDiscoverySchemaValidator.TryCreate(work, stage, closure, input, output, out var schema));
        // The spool is disposed before the runner starts, so only the sealed checkpoint captured
        // in sealedHead carries the result forward.
        using (var spool = new DiscoveryResultSpool(storage.SpoolRoot, storage.StateFiles))
        {
            var writer = await DiscoveryResultStreamWriter.CreateAsync(spool, schema, work, 1);
            // Each of the five records is a JSON object with a url string, matching the item shape
            // of the output schema.
            for (int i = 0; i < 5; i++) await writer.AppendAsync(Encoding.UTF8.GetBytes($$"""{"url":"https://example.com/{{i}}"}"""));
            // The summary's itemCount of 5 agrees with the five appended records. The returned
            // checkpoint is the sealed head that custody will hold.
            sealedHead = (await writer.FinishAsync(Encoding.UTF8.GetBytes(
                $$"""{"extractorId":"{{ExtractorId}}","ok":true,"status":"qualified","itemCount":5,"traversalComplete":true,"truncated":false}"""), sourceObserved: true)).Checkpoint!;
        }
        // The attempt was interrupted after its result was sealed: custody holds it staged, beside its workspace.
        var entry = new DiscoveryRecoveryEntry(1, new("tenant-1", "node-1", grant.LeaseId, grant.LeaseToken), grant, "windows-discovery-v1-test", "acquired");
        // Custody moves forward one stage at a time: acquired, then invoking, then staged with the
        // sealed result attached.
        storage.Write(entry);
        storage.Write(entry with { Stage = "invoking" });
        storage.Write(entry with { Stage = "staged", Result = sealedHead });
        Directory.CreateDirectory(Path.Combine(storage.WorkspaceRoot, "current"));
        // With the entry staged and its workspace directory present, writing the entry again at
        // its first stage throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => storage.Write(entry));

        // Browser discovery is enabled with one slot, and the trust file path points at a file
        // this test never writes. Every capability the browser family requires is advertised, each
        // as its own --enterprise-capability flag.
        var options = EnterpriseNodeLaunchOptions.Parse(["--enterprise", "--enterprise-url", _server.BaseUrl, "--enterprise-tenant", "tenant-1",
            "--enterprise-token-secret", "node-token", "--enterprise-instance", "d1", "--enterprise-run-browser-discovery", "--enterprise-browser-slots", "1",
            "--enterprise-workspace-revision-trust-file", Path.Combine(_root, "trust.json"),
            .. EnterpriseDiscoveryWorkContract.RequiredCapabilities("browser").SelectMany(capability => new[] { "--enterprise-capability", capability })]);
        // Collects each status string the runner reports, in the order they arrive.
        List<string> reported = [];
        // The runner drives the worker one pass after another without waiting in between.
        await using var runner = new NodeEnterpriseDiscoveryRunnerService(options, () => new Hosted(new WindowsDiscoveryWorkerService(storage, _client,
                "tenant-1", "node-1", options.EnterpriseWorkspaceRevisionTrustFile!, null!, null!, options.Discovery.Runtime(), options.Discovery.SpoolMaximumBytes,
                options.Discovery.AuditMaximumBytes, options.Discovery.RejectedMaximumBytes, options.Discovery.CacheMaximumBytes, options.Discovery.CompletedMaximumBytes)),
            reported.Add, (_, _) => Task.CompletedTask);
        await runner.StartAsync();
        // Polls up to 100 times at 50 ms intervals, about five seconds in total, until the runner
        // reports that it is suspended.
        for (int i = 0; i < 100 && !runner.GetSnapshot().Suspended; i++) await Task.Delay(50);

        // The staged result is delivered and its completion reconciled; the next pass finds no
        // retained attempt and no browser runtime on this host, so it stops for review before
        // asking for work.
        var snapshot = runner.GetSnapshot();
        Assert.Equal(["completed", "review-required"], reported);
        // Custody ends empty, so the staged entry was cleared after delivery, and the failure code
        // names custody or policy.
        Assert.Equal((true, "custody-or-policy", "empty"), (snapshot.Suspended, snapshot.FailureCode, snapshot.Custody.Phase));
        // The completion received by the server reports recordCount as the string 5, matching the
        // five records appended above.
        Assert.Equal("5", _server.Received[grant.LeaseId + "/discovery/completion"]["recordCount"]!.GetValue<string>());
        Assert.True(_server.Received.ContainsKey(grant.LeaseId + "/discovery/delivery-recovery/results"));
        // The server received no heartbeat at any point during the run.
        Assert.Empty(_server.Heartbeats);
    }

    [Fact]
    public async Task Worker_ClaimsTheDiscoveryLeaseForTheCapabilitiesItsHeartbeatAdvertises()
    {
        var (work, _, closure, _, _) = BrowserStage();
        Offer(work, closure);
        // Here the revision fixture supplies only the trust document written to trust.json.
        using var revision = new Talletix.Tests.Enterprise.EnterpriseRevisionFixture();
        string trust = Path.Combine(_root, "trust.json");
        File.WriteAllBytes(trust, revision.TrustDocumentUtf8());
        using var storage = new WindowsDiscoveryRecoveryStorage(Path.Combine(_root, "discovery"), "tenant-1", "node-1", bytes => [.. bytes.Reverse()], bytes => [.. bytes.Reverse()]);
        // The lifecycle runs with the Runtime below. Its browser family matches the offered lease,
        // and its ExecuteAsync throws if it is ever reached.
        using var worker = new DiscoveryWorkerLifecycle(_client, storage, new Runtime(), storage.StateFiles, "tenant-1", "node-1", trust);

        // The worker asks for work of its family; the stand-in holds no revision for the lease, so
        // preparing its source fails after the claim is retained in custody.
        await Assert.ThrowsAsync<EnterpriseNodeClientException>(() => worker.RunOnceAsync());
        // Custody holds the claim at the acquired stage and the server still reports the lease as
        // active, so the failure did not release it.
        Assert.Equal("acquired", storage.Read("tenant-1", "node-1")!.Stage);
        Assert.True(_server.IsLeaseActive("lease-1"));
    }

    private sealed class Runtime : IDiscoveryWorkerRuntime
    {
        public string ExecutionFamily => "browser";
        public string ComputeRuntimeIdentity() => "test-discovery-runtime";
        public Task<DiscoveryInvocationResult> ExecuteAsync(string directory, WorkspaceRevisionExactClosure closure, EnterpriseLeaseGrant grant,
            IDiscoveryInvocationAuthority authority, DiscoveryResultSpool spool, CancellationToken token) => throw new InvalidOperationException();
    }

    /// <summary>
    /// Adapts the service to the runner's hosted-worker interface, forwarding custody, each pass
    /// and disposal.
    /// </summary>
    private sealed class Hosted(WindowsDiscoveryWorkerService worker) : INodeDiscoveryHostedWorker
    {
        public NodeDiscoveryCustodySnapshot Custody => worker.Custody;
        public Task<string> RunOnceAsync(CancellationToken token) => worker.RunOnceAsync(token);
        public void Dispose() => worker.Dispose();
    }

    private async Task<EnterpriseLeaseGrant> AcquireAsync(EnterpriseDiscoveryWorkBinding work, WorkspaceRevisionExactClosure closure)
    {
        Offer(work, closure);
        // Asks for work using the browser family's required capabilities. Assert.Single requires
        // the page to hold exactly the one offered lease.
        var page = await _client.AcquireLeasesAsync(new("tenant-1", "node-1", [.. EnterpriseDiscoveryWorkContract.RequiredCapabilities("browser")], 1, 120));
        return Assert.Single(page.Leases);
    }

    private void Offer(EnterpriseDiscoveryWorkBinding work, WorkspaceRevisionExactClosure closure)
    {
        var now = DateTimeOffset.UtcNow;
        // The grant carries the work binding and a closure identity whose file count, expanded
        // bytes and artifact count are taken from the closure.
        var offered = new EnterpriseLeaseGrant("lease-1", null!, "campaign-1", "batch-1", "unit-1", "workspace-1", "revision-1", ExtractorId, "browser",
            EnterpriseDiscoveryWorkContract.RequiredCapabilities("browser"), null, "example.com", null, null, work, null,
            new WorkspaceRevisionLeaseClosureIdentity(work.RevisionRootSha256, closure.WorkInputSha256, new string('d', 64), 1024, closure.FileCount,
                closure.ExpandedBytes, closure.Artifacts.Count), 1, now, now);
        // The grant is serialized with web options and handed to the server as a JSON object
        // offer.
        _server.OfferLease(JsonSerializer.SerializeToNode(offered, JsonSerializerOptions.Web)!.AsObject());
    }

    /// <summary>One signed browser discovery stage with its exact closure and the work bound to both.</summary>
    private static (EnterpriseDiscoveryWorkBinding, WorkspaceDiscoveryRevisionStageRecord, WorkspaceRevisionExactClosure, byte[], byte[]) BrowserStage()
    {
        byte[] input = """{"type":"object","properties":{"q":{"type":"string"}},"required":["q"]}"""u8.ToArray();
        byte[] output = """{"type":"array","items":{"type":"object","properties":{"url":{"type":"string","format":"uri"}},"required":["url"]}}"""u8.ToArray();
        // An ordinal sorted dictionary keeps the paths in ordinal order, so dependency files and
        // closure entries come out sorted. The stage file added later also sorts into place.
        var contents = new SortedDictionary<string, (string Kind, byte[] Bytes)>(StringComparer.Ordinal)
        {
            ["extractors.json"] = ("extractor-manifest", """{"version":1}"""u8.ToArray()),
            ["extractors/listings.js"] = ("script-module", "export async function run(){ return { items: [] }; }"u8.ToArray()),
            ["schemas/input.json"] = ("schema", input),
            ["schemas/output.json"] = ("schema", output)
        };
        // The dependency files cover only the content files, because the stage file does not exist
        // yet, and each is listed with no dependencies.
        var files = contents.Select(file => new WorkspaceDependencyFile(file.Key, file.Value.Kind, WorkspaceRevisionHash.Sha256(file.Value.Bytes), file.Value.Bytes.Length, [], true)).ToArray();
        // The catalog entry describes a browser extractor limited to example.com with dom.read.
        // Its manifest, script, export and schema paths match the files above.
        var catalog = new ExtractorCatalogEntry(ExtractorId, "Listings", true, true, "web", "extractors.json", null, "module", "javascript", "extractors/listings.js", "run",
            "schemas/input.json", "schemas/output.json", "talletix.extractorResult.v1", "browser", ["example.com"], ["dom.read"], []);
        var definition = new WorkspaceDiscoveryStageDefinition(catalog, new string('c', 64), files, []);
        var key = new WorkspaceRevisionKey("tenant-1", "workspace-1", "revision-1");
        // The stage identity is computed from the definition. The stage is then written to bytes,
        // whose hash and length the projected entry records.
        var stage = new WorkspaceDiscoveryRevisionStage(1, key, WorkspaceDiscoveryRevisionStageContract.ComputeIdentity(definition), definition);
        byte[] stageBytes = WorkspaceDiscoveryRevisionStageContract.Write(stage);
        var projected = new WorkspaceRevisionProjectedEntry(WorkspaceDiscoveryRevisionStageContract.EntryPath(ExtractorId),
            WorkspaceDiscoveryRevisionStageContract.EntryKind, WorkspaceRevisionHash.Sha256(stageBytes), stageBytes.Length);
        // This source object supplies the required string q, so it satisfies the input schema.
        using var source = JsonDocument.Parse("""{"q":"shoes"}""");
        // The work binding carries the stage's plan digest and the projected entry's digest and
        // length. The source element is cloned because the JsonDocument is disposed when the
        // method returns.
        var work = new EnterpriseDiscoveryWorkBinding(EnterpriseDiscoveryWorkContract.Operation, key, new string('a', 64), "campaign-1", "batch-1", "unit-1",
            ExtractorId, "browser", "example.com", ["example.com"], stage.PlanSha256, projected.Sha256, projected.Length, source.RootElement.Clone());
        // The stage file joins the contents only now that its bytes exist, so the closure covers
        // it as well.
        contents[projected.Path] = (projected.Kind, stageBytes);
        // Each file is its own standalone blob whose descriptor reuses the file's hash and length,
        // so the closure's artifacts are exactly its files.
        var entries = contents.Select(file => new WorkspaceRevisionClosureEntry(file.Key, file.Value.Kind, WorkspaceRevisionHash.Sha256(file.Value.Bytes), file.Value.Bytes.Length,
            new WorkspaceRevisionArtifactDescriptor(WorkspaceRevisionArtifactKind.StandaloneBlob, WorkspaceRevisionHash.Sha256(file.Value.Bytes), file.Value.Bytes.Length), -1)).ToArray();
        // The closure's revision root equals the work binding's, and its work-input digest is
        // computed from the work itself, which ties the closure to this binding.
        var closure = new WorkspaceRevisionExactClosure(new string('a', 64), EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work), entries, [.. entries.Select(entry => entry.ContentArtifact)]);
        return (work, new WorkspaceDiscoveryRevisionStageRecord(projected, stage), closure, input, output);
    }

    private sealed class Token : IEnterpriseNodeAccessTokenProvider
    {
        public ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult("node-token");
    }
}
