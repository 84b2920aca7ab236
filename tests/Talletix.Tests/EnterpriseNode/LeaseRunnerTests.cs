/*
 * Runs the enterprise node host end to end against an in-process control-plane server. OfferLease
 * signs a workspace revision with this class's P-256 key, publishes its root, closure and file
 * blobs on the server and offers a lease on it; Host then writes a trust file naming that key's
 * public half plus a credential profile, and builds the container with short runner timings. The
 * lifecycle tests start the host, poll the runner snapshot until a lease completes or fails, stop
 * it and then inspect what the server received. The renewal test drives lease renewal alone
 * against an unreachable endpoint to check when the lease is given up.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Enterprise.Node;
using Talletix.Node;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Talletix.Services;
using Talletix.Stubs.EnterpriseControlPlane;
using Xunit;

namespace Talletix.Tests.EnterpriseNode;

/// <summary>
/// The certification host as App_Startup wires it (AddTalletixEnterpriseNodeHostServices, then
/// EnterpriseNodeRuntimeLifecycleService) against the control-plane stand-in, with one signed API
/// extractor revision offered as a lease.
/// </summary>
public sealed class LeaseRunnerTests : IAsyncLifetime
{
    /// <summary>
    /// Must match the extractor id in the manifest and in the lease grant; when the manifest lacks
    /// it, the lease fails with extractor-not-found, as in the second test.
    /// </summary>
    private const string ExtractorId = "acme.jobs";
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own data root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tx-enode-lease-").FullName;
    /// <summary>
    /// Signs each revision root; Host trusts this key's public half, so only revisions signed here
    /// verify.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private EnterpriseControlPlaneStandIn _server = null!;

    public async Task InitializeAsync() => _server = await EnterpriseControlPlaneStandIn.StartAsync();

    /// <summary>
    /// The server is stopped and the SQLite pools are cleared before the folder is deleted, so no
    /// pooled connection still holds a database file; a failed delete is ignored so teardown cannot
    /// hide the test result.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _key.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Lifecycle_ClaimsMaterializesRenewsCertifiesUploadsCompletesAndAudits()
    {
        // The manifest lists one certifiable extractor whose script path and export name point at
        // the second file.
        OfferLease("lease-1", new()
        {
            ["extractors.json"] = $$"""{"version":1,"extractors":[{"id":"{{ExtractorId}}","name":"Jobs API","certifiable":true,"implementationPath":"extractors/jobs.js","implementationExport":"run","targetDomains":["jobs.example"],"sideEffects":["http.read"]}]}""",
            // The run lasts 400 ms, so the 50 ms renewal sends heartbeats while it runs.
            ["extractors/jobs.js"] = """function run() { const end = Date.now() + 400; while (Date.now() < end) { } return { items: [{ title: "Engineer" }, { title: "Designer" }], evidence: { resultCount: 2 } }; }""",
        });
        // The container is disposed at the end of the test, after the assertions have read its
        // services.
        await using var provider = Host();
        var lifecycle = provider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>();
        var runner = provider.GetRequiredService<NodeEnterpriseLeaseRunnerService>();

        // Polls at most 600 times 50 ms, about 30 s, until the snapshot shows a completed or
        // failed lease.
        await lifecycle.StartAsync();
        for (int i = 0; i < 600 && runner.GetSnapshot() is { CompletedCount: 0, FailedCount: 0 }; i++) await Task.Delay(50);
        // Stopping before the assertions ensures no background work changes the counts while they
        // are read.
        await lifecycle.StopAsync();

        var snapshot = runner.GetSnapshot();
        // One completion, no failure, and nothing left in the pending-completion journal once the
        // server accepted the result.
        Assert.Equal((1, 0, null, 0), (snapshot.CompletedCount, snapshot.FailedCount, snapshot.LastFailureCode, snapshot.PendingCompletionCount));
        var completion = _server.Received["lease-1/complete"];
        // An item count of 2 matches the two items the script returned.
        Assert.Equal((true, 2), (completion["succeeded"]!.GetValue<bool>(), completion["itemCount"]!.GetValue<int>()));
        Assert.Contains("\"qualified\"", completion["summary"]!.GetValue<string>());
        // At least one heartbeat arrived because the 400 ms run outlasts the 50 ms renewal
        // interval.
        Assert.True(_server.Received.ContainsKey("lease-1/heartbeat"));
        Assert.NotEmpty(_server.Heartbeats);
        // The certification evidence is stored under the lease id and the artifact kind, and it
        // records the qualified result.
        using (var evidence = JsonDocument.Parse(_server.Uploads["lease-1/extractor-certification-evidence-v1"]))
            Assert.Contains("qualified", evidence.RootElement.GetRawText());
        // Completion ends the lease on the server's side.
        Assert.False(_server.IsLeaseActive("lease-1"));
        // Both an intent and an outcome entry are logged for the run; sorting makes the check
        // independent of the order Search returns them in.
        var audit = provider.GetRequiredService<IMcpAuditRepository>().Search("EnterpriseNode:lease.execute", null!, null, null!, null, null, 0, 10).ToArray();
        Assert.Equal(["intent", "outcome"], audit.Select(entry => entry.RemoteOpsKind).Order());
        // The lease's working copy is removed once its completion is accepted.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "data", "enterprise", "lease-workspaces", "v1")));
    }

    [Fact]
    public async Task Lifecycle_CompletesAFailedLease_WhenTheRevisionLacksTheLeasedExtractor()
    {
        // The revision is still correctly signed and served, so the failure can only come from the
        // extractor being absent.
        OfferLease("lease-2", new() { ["extractors.json"] = """{"version":1,"extractors":[]}""" });
        await using var provider = Host();
        var lifecycle = provider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>();
        var runner = provider.GetRequiredService<NodeEnterpriseLeaseRunnerService>();

        await lifecycle.StartAsync();
        // Waits for a failure only, since no success can happen here.
        for (int i = 0; i < 600 && runner.GetSnapshot().FailedCount == 0; i++) await Task.Delay(50);
        await lifecycle.StopAsync();

        // Preflight refuses the work, and the control plane still hears a terminal failed result.
        var completion = _server.Received["lease-2/complete"];
        // The lease still gets a completion, marked not succeeded.
        Assert.False(completion["succeeded"]!.GetValue<bool>());
        Assert.Contains("extractor-not-found", completion["summary"]!.GetValue<string>());
        Assert.Equal("extractor-not-found", runner.GetSnapshot().LastFailureCode);
        // Nothing ran, so no evidence was uploaded.
        Assert.Empty(_server.Uploads);
    }

    [Fact]
    public async Task Renewal_RetriesAtTheStrictMargin_WhenAHeartbeatFailsJustOutsideIt()
    {
        // The control plane cannot be reached. The first heartbeat, 3 s in, fails 0.5 s before the
        // 15 s margin; the retry at the margin fails too, so the lease is given up there and not one
        // 3 s interval later.
        await using var provider = Host();
        // Points at a loopback port where nothing is expected to listen, so every heartbeat fails
        // fast.
        var client = new Talletix.Enterprise.NodeClient.EnterpriseNodeControlPlaneClient(new HttpClient(), provider.GetRequiredService<NodeEnterpriseCredentialProvider>(),
            new(new Uri("http://127.0.0.1:1"), "tenant-1", "node-1"));
        // A run is started and a registration taken so renewal has one to hold; the "!" asserts
        // TryRegister returned one here.
        var control = new NodeEnterpriseLeaseExecutionControl();
        control.StartRun();
        using var registration = control.TryRegister(CancellationToken.None)!;
        // The lease expires 15 s after this instant, so the 15 s strict margin falls exactly here,
        // 3.5 s from now; the first 3 s heartbeat therefore fails 0.5 s before it.
        var margin = DateTimeOffset.UtcNow.AddSeconds(3.5);
        var lease = new EnterpriseLeaseGrant("lease-3", "token-3", "campaign-1", "batch-1", "unit-1", "workspace-1", "revision-1", ExtractorId, "api",
            [EnterpriseExtractorCertificationCapabilities.Quick], null, "jobs.example", null, null, null, null, null, 1, DateTimeOffset.UtcNow, margin.AddSeconds(15));
        // The third timing value is the renewal interval, 3 s here against 50 ms in Host.
        var renewal = new NodeEnterpriseLeaseRenewalService(new NodeEnterpriseLeaseRunnerTiming(60, TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(3)))
            .Start(client, "tenant-1", "node-1", lease, registration);

        while (renewal.GetSnapshot().Valid && DateTimeOffset.UtcNow < margin.AddSeconds(4)) await Task.Delay(50);
        // Taken before StopAsync so the time spent stopping is not counted as waiting.
        var givenUpAt = DateTimeOffset.UtcNow;
        await renewal.StopAsync();

        // The failure code names the unreachable heartbeat.
        Assert.Equal("lease-heartbeat-unavailable", renewal.GetSnapshot().FailureCode);
        // Giving up within 1 s of the margin shows the retry happened at the margin and not at the
        // next 3 s tick, 2.5 s past it.
        Assert.True(givenUpAt < margin.AddSeconds(1), $"given up {(givenUpAt - margin).TotalSeconds:F1} s after the margin");
    }

    /// <summary>The host with its trust file and credential profile; renewal runs every 50 ms so a lease is renewed while it runs.</summary>
    private ServiceProvider Host()
    {
        // Both files go under the test's own root, so teardown removes them.
        string trust = Path.Combine(_root, "trust.json"), profile = Path.Combine(_root, "profile.json");
        // One trust entry under the key id used when signing, carrying this key's public key in
        // base64 SubjectPublicKeyInfo form and dated a day back.
        File.WriteAllBytes(trust, JsonSerializer.SerializeToUtf8Bytes(new WorkspaceRevisionTrustDocument(WorkspaceRevisionTrustContract.SchemaDiscriminator,
            [new(Key, Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), true, DateTimeOffset.UtcNow.AddDays(-1))]), JsonSerializerOptions.Web));
        // The credential profile holds the access token the node presents for the named instance.
        File.WriteAllText(profile, """{"accessToken":"node-token"}""");
        // Options come from the real launch parser, as a command line would: one API slot,
        // instance a1 with a credential profile, and the quick-certification and evidence-upload
        // capabilities the lease needs.
        var options = EnterpriseNodeLaunchOptions.Parse(["--enterprise", "--enterprise-url", _server.BaseUrl, "--enterprise-tenant", "tenant-1",
            "--enterprise-instance", "a1", "--enterprise-credential-profile", profile, "--enterprise-run-api-leases", "--enterprise-api-slots", "1",
            "--enterprise-workspace-revision-trust-file", trust,
            "--enterprise-capability", EnterpriseExtractorCertificationCapabilities.Quick, "--enterprise-capability", "extractor-evidence-upload-v1"]);
        var services = new ServiceCollection();
        // Node data lives under _root/data, which is where the first test looks for leftover lease
        // working copies.
        services.AddTalletixEnterpriseNodeHostServices(Path.Combine(_root, "data"), options);
        // Registered after the host services, so this dispatcher is the one the container
        // resolves.
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        // DPAPI exists only on Windows; the pending-completion journal seals its payload with a reversible stand-in here.
        services.AddSingleton(sp => new NodeEnterprisePendingCompletionStore(sp.GetRequiredService<NodeRuntimePaths>(), bytes => [.. bytes.Reverse()], bytes => [.. bytes.Reverse()]));
        // The third value sets renewal to 50 ms, well within the script's 400 ms run.
        services.AddSingleton(new NodeEnterpriseLeaseRunnerTiming(60, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(50)));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The key id must be the same in the trust file and in the root signature; any other id would
    /// find no trusted key.
    /// </summary>
    private const string Key = "release-key";

    /// <summary>Signs a revision of these files, serves its exact closure and artifacts, and offers one API lease on it.</summary>
    private void OfferLease(string leaseId, Dictionary<string, string> files)
    {
        // The UTF-8 bytes are what gets hashed, measured and served, so every length is a byte
        // count.
        var blobs = files.ToDictionary(file => file.Key, file => Encoding.UTF8.GetBytes(file.Value));
        // Records are sorted by ordinal path, the kind is chosen by the .js extension, and each
        // file is its own standalone blob artifact.
        var records = blobs.OrderBy(file => file.Key, StringComparer.Ordinal).Select(file => new WorkspaceRevisionCatalogRecord(file.Key, file.Key.EndsWith(".js") ? "script-module" : "extractor-manifest",
            WorkspaceRevisionHash.Sha256(file.Value), file.Value.Length, WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.StandaloneBlob, file.Value, 1), -1, [])).ToArray();
        // The catalog leaf bytes are written in canonical form, and the root describes exactly
        // these bytes.
        byte[] leaf = WorkspaceRevisionCanonical.WriteCatalogLeaf(new WorkspaceRevisionCatalogLeaf(records));
        // Total file bytes, for example the manifest plus the script, reported as expanded size in
        // the root facts.
        long expanded = records.Sum(record => record.ContentLength);
        // The tenant, workspace and revision ids must match those in the lease grant and the
        // artifact uploads below.
        var root = new WorkspaceRevisionRoot(WorkspaceRevisionContract.SchemaDiscriminator, "tenant-1", "workspace-1", "revision-1", "release-1",
            WorkspaceRevisionContract.ProjectionContractId, DateTimeOffset.UtcNow.AddMinutes(-1), null,
            WorkspaceRevisionCanonical.CreateArtifactDescriptor(WorkspaceRevisionArtifactKind.CatalogLeaf, leaf, records.Length),
            new WorkspaceRevisionAggregateFacts(records.Length, expanded, 1, leaf.Length, 0, 0, records.Length, expanded));
        // Signs the root's signing hash in fixed-field r||s form, 64 bytes for P-256, not DER.
        byte[] signature = _key.SignHash(WorkspaceRevisionCanonical.ComputeRootSigningHash(root), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The envelope carries the key id, algorithm, root SHA-256 and signature the node verifies
        // against the trust file.
        byte[] rootBytes = WorkspaceRevisionCanonical.WriteRootEnvelope(new WorkspaceRevisionRootEnvelope(root,
            new WorkspaceRevisionRootSignature(Key, WorkspaceRevisionContract.SignatureAlgorithm, WorkspaceRevisionCanonical.ComputeRootSha256(root), signature)));
        // The work input hash comes from the lease id, so every lease on the same revision gets
        // its own closure.
        var closure = new WorkspaceRevisionExactClosure(WorkspaceRevisionCanonical.ComputeRootSha256(root), WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(leaseId)),
            [.. records.Select(record => new WorkspaceRevisionClosureEntry(record.Path, record.DeployableKind, record.ContentSha256, record.ContentLength, record.ContentArtifact, record.PackEntryIndex))],
            [.. records.Select(record => record.ContentArtifact)]);
        // The lease grant below names the hash and length of these exact bytes.
        byte[] closureBytes = WorkspaceRevisionCanonical.WriteExactClosure(closure);
        // The signed root and closure are served for this lease under tenant-1.
        _server.PutLeaseRevision("tenant-1", leaseId, rootBytes, closureBytes);
        // Each file is served as a standalone blob under the revision's ids.
        foreach (var blob in blobs.Values) _server.PutArtifact("tenant-1", "workspace-1", "revision-1", nameof(WorkspaceRevisionArtifactKind.StandaloneBlob), blob);
        var now = DateTimeOffset.UtcNow;
        // The closure identity lets the node check the served closure against the grant: root
        // hash, work input hash, hash and length of the closure bytes, and file, byte and artifact
        // counts.
        var grant = new EnterpriseLeaseGrant(leaseId, null!, "campaign-1", "batch-1", "unit-1", "workspace-1", "revision-1", ExtractorId, "api",
            [EnterpriseExtractorCertificationCapabilities.Quick, "extractor-evidence-upload-v1"], null, "jobs.example", null, null, null, null,
            new WorkspaceRevisionLeaseClosureIdentity(closure.RevisionRootSha256, closure.WorkInputSha256, WorkspaceRevisionHash.Sha256(closureBytes), closureBytes.Length,
                closure.FileCount, closure.ExpandedBytes, closure.Artifacts.Count), 1, now, now);
        // Serialised with web options, so property names are camelCase like the rest of the
        // server's JSON.
        _server.OfferLease(JsonSerializer.SerializeToNode(grant, JsonSerializerOptions.Web)!.AsObject());
    }
}
