// Stand-in for the Talletix enterprise control plane (the server that hands leases to enterprise
// nodes and receives their heartbeats, artifacts and completions, and that takes workspace-revision
// publications from authoring tools). It answers only the routes the node client (part 008) and the
// authoring HTTP clients (part 006) call, on 127.0.0.1, keeping everything in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Stubs.EnterpriseControlPlane;

public sealed class EnterpriseControlPlaneStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _sync = new();
    private readonly List<JsonObject> _offered = [];
    private readonly Dictionary<string, (JsonObject Grant, DateTimeOffset ExpiresAt)> _active = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte[]> _artifacts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (byte[] Root, byte[] Closure)> _leaseRevisions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte[]> _roots = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _eligibility = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string[]> _nodeCapabilities = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _completed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _failures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Delivery> _deliveries = new(StringComparer.Ordinal);

    /// <summary>Every node heartbeat body, in arrival order.</summary>
    public ConcurrentQueue<JsonObject> Heartbeats { get; } = new();
    /// <summary>Lease completions, materializations, renewals (the last one) and discovery requests by lease id and action.</summary>
    public ConcurrentDictionary<string, JsonObject> Received { get; } = new(StringComparer.Ordinal);
    /// <summary>Uploaded lease artifacts by "leaseId/artifactId".</summary>
    public ConcurrentDictionary<string, byte[]> Uploads { get; } = new(StringComparer.Ordinal);
    /// <summary>Registered document fixtures and admitted document inputs, as posted.</summary>
    public ConcurrentQueue<JsonNode> Documents { get; } = new();
    /// <summary>http://127.0.0.1:{port}/</summary>
    public string BaseUrl { get; private set; } = "";

    private EnterpriseControlPlaneStandIn(WebApplication app) => _app = app;

    /// <summary>Starts the server on 127.0.0.1 with a free port and returns it; BaseUrl ends with '/'.</summary>
    public static async Task<EnterpriseControlPlaneStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var standIn = new EnterpriseControlPlaneStandIn(app);
        standIn.Map(app);
        await app.StartAsync();
        standIn.BaseUrl = app.Urls.First().TrimEnd('/') + "/";
        return standIn;
    }

    /// <summary>
    /// Queues a lease grant (camelCase JSON as nodes receive it) for the next acquire by a node holding
    /// all its required capabilities: those the acquire names and those the node's last heartbeat advertised.
    /// </summary>
    public void OfferLease(JsonObject grant) { lock (_sync) _offered.Add(grant); }
    /// <summary>Binds a signed root envelope and exact closure to one lease.</summary>
    public void PutLeaseRevision(string tenantId, string leaseId, byte[] rootEnvelope, byte[] exactClosure) => _leaseRevisions[tenantId + "/" + leaseId] = (rootEnvelope, exactClosure);
    /// <summary>Makes one revision artifact downloadable; kind is the enum name or its route token.</summary>
    public void PutArtifact(string tenantId, string workspaceId, string revisionId, string kind, byte[] bytes) =>
        _artifacts[ArtifactKey(tenantId, workspaceId, revisionId, RootFacts.KindToken(kind), Convert.ToHexStringLower(SHA256.HashData(bytes)))] = bytes;
    /// <summary>Serves bytes under a name that need not be their hash, to stand for a damaged store.</summary>
    public void PutArtifactAs(string tenantId, string workspaceId, string revisionId, string kind, string sha256, byte[] bytes) =>
        _artifacts[ArtifactKey(tenantId, workspaceId, revisionId, RootFacts.KindToken(kind), sha256)] = bytes;
    public bool IsLeaseActive(string leaseId) { lock (_sync) return _active.ContainsKey(leaseId); }
    public IReadOnlyCollection<JsonObject> ReceivedFor(string leaseId) => Received.Where(pair => pair.Key.StartsWith(leaseId + "/", StringComparison.Ordinal)).Select(pair => pair.Value).ToArray();

    private static string ArtifactKey(string tenant, string workspace, string revision, string kind, string sha) => string.Join('/', tenant, workspace, revision, kind, sha);

    private void Map(WebApplication app)
    {
        const string node = "/api/enterprise/tenants/{tenant}/nodes/{node}/";
        // Node routes need a bearer token; any non-empty token is accepted.
        app.Use(async (context, next) =>
        {
            string authorization = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path.Value?.Contains("/nodes/", StringComparison.Ordinal) == true &&
                (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length == "Bearer ".Length))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        app.MapPost(node + "heartbeat", async (string tenant, string node, HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            Heartbeats.Enqueue(body);
            if (body["tenantId"]?.GetValue<string>() != tenant || body["nodeId"]?.GetValue<string>() != node) return Results.BadRequest();
            // The node holds the capabilities its last heartbeat advertised.
            _nodeCapabilities[tenant + "/" + node] = [.. body["capabilities"]?.AsArray().Select(item => item!.GetValue<string>()) ?? []];
            return Results.Json(new EnterpriseNodeRecord(tenant, node, "online", body["protocolVersion"]?.GetValue<int>() ?? 0, DateTimeOffset.UtcNow));
        });
        app.MapPost(node + "leases/acquire", async (string tenant, string node, HttpRequest request) =>
        {
            var acquire = await ReadAsync<EnterpriseLeaseAcquireRequest>(request);
            if (acquire is null || acquire.TenantId != tenant || acquire.NodeId != node || acquire.LeaseSeconds is < 1 or > 86_400) return Results.BadRequest();
            var capabilities = acquire.Capabilities.Concat(_nodeCapabilities.GetValueOrDefault(tenant + "/" + node) ?? []).ToHashSet(StringComparer.Ordinal);
            List<JsonObject> granted = [];
            lock (_sync)
                foreach (var grant in _offered.Where(grant => grant["requiredCapabilities"]?.AsArray().All(item => capabilities.Contains(item!.GetValue<string>())) ?? true)
                    .Take(Math.Max(0, acquire.MaximumLeases)).ToArray())
                {
                    _offered.Remove(grant);
                    var now = DateTimeOffset.UtcNow;
                    grant["leaseToken"] ??= Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                    var expires = now.AddSeconds(acquire.LeaseSeconds);
                    grant["acquiredAt"] = now; grant["expiresAt"] = expires;
                    _active[grant["leaseId"]!.GetValue<string>()] = (grant, expires);
                    granted.Add((JsonObject)grant.DeepClone());
                }
            return Results.Json(new { tenantId = tenant, nodeId = node, grantedCount = granted.Count, leases = granted });
        });
        app.MapPost(node + "leases/{lease}/heartbeat", async (string lease, HttpRequest request) =>
        {
            var heartbeat = await ReadAsync<EnterpriseLeaseHeartbeatRequest>(request);
            lock (_sync)
            {
                if (heartbeat is null || !Holds(lease, heartbeat.LeaseId, heartbeat.LeaseToken, out var held) || held.ExpiresAt <= DateTimeOffset.UtcNow || heartbeat.LeaseSeconds < 1)
                    return Results.Json(new EnterpriseLeaseMutationResult(lease, false, false, "unavailable", null, "lease-not-active"));
                var expires = DateTimeOffset.UtcNow.AddSeconds(heartbeat.LeaseSeconds);
                _active[lease] = (held.Grant, expires);
                Received[lease + "/heartbeat"] = new JsonObject { ["leaseSeconds"] = heartbeat.LeaseSeconds, ["expiresAt"] = expires };
                return Results.Json(new EnterpriseLeaseMutationResult(lease, true, false, "active", expires, null));
            }
        });
        app.MapPost(node + "leases/{lease}/complete", async (string lease, HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var completion = body.Deserialize<EnterpriseLeaseCompletionRequest>(JsonSerializerOptions.Web);
            lock (_sync)
            {
                // A completion sent again with the same idempotency key is answered as a replay.
                if (_completed.TryGetValue(lease, out string? key) && key == completion?.IdempotencyKey)
                    return Results.Json(new EnterpriseLeaseMutationResult(lease, true, true, "completed", null, null));
                if (!Holds(lease, completion?.LeaseId, completion?.LeaseToken, out _))
                    return Results.Json(new EnterpriseLeaseMutationResult(lease, false, false, "unavailable", null, "lease-not-active"));
                _active.Remove(lease);
                _completed[lease] = completion!.IdempotencyKey;
            }
            Received[lease + "/complete"] = body;
            return Results.Json(new EnterpriseLeaseMutationResult(lease, true, false, "completed", null, null));
        });
        app.MapPost(node + "leases/{lease}/materialize", async (string lease, HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            if (!TokenMatches(lease, body)) return Results.Json(new { accepted = false, failureCode = "lease-not-active" });
            Received[lease + "/materialize"] = body;
            byte[] output = JsonSerializer.SerializeToUtf8Bytes(body["extractorOutput"]);
            int count = body["extractorOutput"] is JsonArray items ? items.Count : 1;
            return Results.Json(new { accepted = true, batchId = body["batchId"]?.GetValue<string>(), batchSha256 = Convert.ToHexStringLower(SHA256.HashData(output)), acceptedCount = count, currentUpdatedCount = count });
        });
        app.MapPut(node + "leases/{lease}/artifacts/{artifact}", async (string lease, string artifact, HttpRequest request) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            byte[] bytes = buffer.ToArray();
            if (!TokenMatches(lease, new JsonObject { ["leaseToken"] = request.Headers["X-Talletix-Lease-Token"].ToString() })) return Results.Conflict();
            if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != request.Headers["X-Talletix-Artifact-Sha256"].ToString()) return Results.UnprocessableEntity();
            Uploads[lease + "/" + artifact] = bytes;
            return Results.NoContent();
        });
        // Discovery exchanges are recorded as sent and answered with the program's own reply types.
        foreach (string action in new[] { "discovery/failure", "discovery/completion", "discovery/retained-failure", "discovery/delivery-recovery/offer", "discovery/delivery-recovery/results" })
            app.MapPost(node + "leases/{lease}/" + action, async (string lease, HttpRequest request) =>
            {
                var body = await ReadObjectAsync(request);
                Received[lease + "/" + action] = body;
                try { return Results.Json(DiscoveryReply(action, lease, body)); }
                catch (Exception exception) when (exception is JsonException or ArgumentException or WorkspaceRevisionContractException or NullReferenceException)
                {
                    return Results.UnprocessableEntity();
                }
            });
        app.MapGet("/api/enterprise/tenants/{tenant}/leases/{lease}/workspace-revision", (string tenant, string lease) =>
            _leaseRevisions.TryGetValue(tenant + "/" + lease, out var revision) ? Results.Json(new { rootEnvelope = revision.Root, exactClosure = revision.Closure }) : Results.NotFound());
        const string revision = "/api/enterprise/tenants/{tenant}/workspaces/{workspace}/revisions/{revision}/";
        app.MapGet(revision + "artifacts/{kind}/{sha}", (string tenant, string workspace, string revision, string kind, string sha) =>
            _artifacts.TryGetValue(ArtifactKey(tenant, workspace, revision, kind, sha), out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
        // Publication (part 006): stage the root, take each artifact, then finalize.
        app.MapPut(revision + "publication/root", async (string tenant, string workspace, string revision, HttpRequest request) =>
        {
            byte[] root = await ReadBytesAsync(request);
            string key = string.Join('/', tenant, workspace, revision);
            _roots[key] = root;
            var facts = RootFacts.Read(root);
            if (facts is null) return Results.UnprocessableEntity();
            return Results.Json(Receipt(tenant, workspace, revision, facts, _eligibility.ContainsKey(key) ? "eligible" : "staged", _eligibility.GetValueOrDefault(key)));
        });
        app.MapPut(revision + "publication/artifacts/{kind}/{sha}", async (string tenant, string workspace, string revision, string kind, string sha, HttpRequest request) =>
        {
            byte[] bytes = await ReadBytesAsync(request);
            if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != sha) return Results.UnprocessableEntity();
            _artifacts[ArtifactKey(tenant, workspace, revision, kind, sha)] = bytes;
            long files = long.TryParse(request.Headers["X-Talletix-Workspace-Revision-Logical-File-Count"], out long count) ? count : 0;
            return Results.Json(new
            {
                key = new { tenantId = tenant, workspaceId = workspace, revisionId = revision },
                rootSha256 = request.Headers["X-Talletix-Workspace-Revision-Root-Sha256"].ToString(),
                descriptor = new { kind = RootFacts.KindNumber(kind), sha256 = sha, storedLength = bytes.LongLength, logicalFileCount = files },
                state = "verified"
            });
        });
        app.MapPost(revision + "publication/finalize", (string tenant, string workspace, string revision) =>
        {
            string key = string.Join('/', tenant, workspace, revision);
            if (!_roots.TryGetValue(key, out var root) || RootFacts.Read(root) is not { } facts) return Results.NotFound();
            if (!_artifacts.Keys.Any(stored => stored.StartsWith(key + "/", StringComparison.Ordinal) && stored.EndsWith("/" + facts.CatalogRootSha256, StringComparison.Ordinal))) return Results.Conflict();
            return Results.Json(Receipt(tenant, workspace, revision, facts, "eligible", _eligibility.AddOrUpdate(key, 1, (_, value) => value + 1)));
        });
        // Document inputs and fixtures (part 006): the preview is the one the submission carries,
        // admission records the input for seven days, fixtures are registered now.
        const string workspaceRoute = "/api/enterprise/tenants/{tenant}/workspaces/{workspace}/";
        app.MapPost(workspaceRoute + "document-inputs/admission-preview", async (HttpRequest request) =>
            (await ReadObjectAsync(request))["preview"] is JsonNode preview ? Results.Json(preview) : Results.UnprocessableEntity());
        app.MapPost(workspaceRoute + "document-inputs/admit", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            Documents.Enqueue(body);
            var preview = body["submission"]?["preview"];
            var now = DateTimeOffset.UtcNow;
            return Results.Json(new { accepted = true, receipt = new { input = preview?["input"], detailExtractorId = preview?["detailExtractorId"], capturedAt = now, retainUntil = now.AddDays(7) } });
        });
        app.MapPost(workspaceRoute + "authoring/source/document-fixtures", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            Documents.Enqueue(body);
            body["registeredAt"] = DateTimeOffset.UtcNow;
            return Results.Json(body);
        });
    }

    private bool TokenMatches(string lease, JsonObject body)
    {
        lock (_sync) return _active.TryGetValue(lease, out var held) && held.Grant["leaseToken"]?.GetValue<string>() == body["leaseToken"]?.GetValue<string>();
    }

    /// <summary>True when the lease id and token name this active lease; call under _sync.</summary>
    private bool Holds(string lease, string? leaseId, string? leaseToken, out (JsonObject Grant, DateTimeOffset ExpiresAt) held) =>
        _active.TryGetValue(lease, out held) && leaseId == lease && held.Grant["leaseToken"]?.GetValue<string>() == leaseToken;
    private bool Holds(string lease, EnterpriseLeaseAuthorizationRequest? authority, out (JsonObject Grant, DateTimeOffset ExpiresAt) held) =>
        Holds(lease, authority?.LeaseId, authority?.LeaseToken, out held);

    /// <summary>
    /// A failure ends the lease (a second identical failure is a replay). A delivery offer for a held
    /// lease is authorized with a grant, and results under that grant advance the stand-in's copy of
    /// the stream by the program's own result contract. Once the stream is sealed its completion is
    /// reconciled at once (every record counted as completed); before that it stays pending.
    /// Retained failures stay pending because the stand-in retains none.
    /// </summary>
    private object DiscoveryReply(string action, string lease, JsonObject body)
    {
        switch (action)
        {
            case "discovery/failure":
            {
                var failure = body.Deserialize<EnterpriseDiscoveryFailureRequest>(JsonSerializerOptions.Web)!;
                string identity = failure.ComputeIdentity();
                string status;
                lock (_sync)
                    if (_failures.TryGetValue(lease, out string? previous)) status = previous == identity ? "replayed" : "conflict";
                    else if (!Holds(lease, failure.Lease, out _)) status = "lease-denied";
                    else { _active.Remove(lease); _failures[lease] = identity; status = "accepted"; }
                return new EnterpriseDiscoveryFailureAcceptance(lease, EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(failure.Work), failure.AttemptNumber, identity, status);
            }
            case "discovery/completion":
            {
                var completion = body.Deserialize<EnterpriseDiscoveryCompletionRequest>(JsonSerializerOptions.Web)!;
                lock (_sync)
                {
                    if (_deliveries.TryGetValue(lease, out var delivery) && delivery.Checkpoint is { SealSha256: { } seal } head && seal == completion.SealSha256
                        && EnterpriseDiscoveryTransferContract.Decimal(head.RecordCount) == completion.RecordCount)
                    {
                        string transfer = WorkspaceRevisionWorkInputDigest.Compute("stand-in-discovery-transfer", completion.ComputeIdentity());
                        string done = EnterpriseDiscoveryReconciliationContract.Completion(transfer, seal, head.HeadSha256, head.RecordCount, 0, "completed");
                        return EnterpriseDiscoveryCompletionReceipt.Create(completion, "reconciled", new EnterpriseDiscoveryCompletionOutcome(transfer, head.HeadSha256, done,
                            "completed", completion.RecordCount, completion.RecordCount, "0"));
                    }
                    return EnterpriseDiscoveryCompletionReceipt.Create(completion, Holds(lease, completion.Lease, out _) ? "pending" : "lease-denied");
                }
            }
            case "discovery/retained-failure":
            {
                var completion = body.Deserialize<EnterpriseDiscoveryCompletionRequest>(JsonSerializerOptions.Web)!;
                lock (_sync) return new EnterpriseDiscoveryRetainedFailureReadResult(completion.ComputeIdentity(), Holds(lease, completion.Lease, out _) ? "pending" : "lease-denied");
            }
            case "discovery/delivery-recovery/offer":
            {
                var offer = body.Deserialize<EnterpriseDiscoveryDeliveryRecoveryOffer>(JsonSerializerOptions.Web)!;
                string identity = offer.Identity();
                lock (_sync)
                {
                    _deliveries.TryGetValue(lease, out var delivery);
                    if (delivery?.Checkpoint == offer.Expected) return new EnterpriseDiscoveryDeliveryRecoveryAcceptance(identity, "already-sealed", delivery.Checkpoint);
                    if (offer.Completion.Lease.LeaseId != lease || !Holds(lease, offer.Completion.Lease, out var held))
                        return new EnterpriseDiscoveryDeliveryRecoveryAcceptance(identity, "lease-denied", delivery?.Checkpoint);
                    string grant = WorkspaceRevisionWorkInputDigest.Compute("stand-in-discovery-grant", identity, held.Grant["leaseToken"]!.GetValue<string>());
                    _deliveries[lease] = delivery = new Delivery(identity, grant, delivery?.Checkpoint, delivery?.Receipts ?? []);
                    return new EnterpriseDiscoveryDeliveryRecoveryAcceptance(identity, "authorized", delivery.Checkpoint, grant, held.ExpiresAt);
                }
            }
            default:
            {
                var submission = body.Deserialize<EnterpriseDiscoveryDeliveryRecoverySubmission>(JsonSerializerOptions.Web)!;
                submission.Validate();
                var result = submission.Result;
                lock (_sync)
                {
                    if (!_deliveries.TryGetValue(lease, out var delivery) || delivery.Offer != submission.OfferSha256 || delivery.Grant != submission.GrantSha256
                        || result.Lease.LeaseId != lease || !Holds(lease, result.Lease, out _))
                        return new EnterpriseDiscoveryResultAcceptance("lease-denied");
                    var checkpoint = delivery.Checkpoint ?? EnterpriseDiscoveryResultContract.Begin(EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(result.Work), result.AttemptNumber);
                    var transition = result.Batch is { } batch
                        ? EnterpriseDiscoveryResultContract.Append(checkpoint, batch, delivery.Receipts.GetValueOrDefault(batch.Sequence))
                        : EnterpriseDiscoveryResultContract.Seal(checkpoint, result.Seal!);
                    if (!transition.Accepted) return new EnterpriseDiscoveryResultAcceptance("result-conflict");
                    if (transition.Receipt is { } receipt) delivery.Receipts[receipt.Sequence] = receipt;
                    _deliveries[lease] = delivery with { Checkpoint = transition.Checkpoint };
                    return new EnterpriseDiscoveryResultAcceptance(transition.IdempotentReplay ? "replayed" : "accepted", transition.Checkpoint, transition.Receipt);
                }
            }
        }
    }

    /// <summary>One authorized delivery: the offer and grant it was authorized under and how far the stream has come.</summary>
    private sealed record Delivery(string Offer, string Grant, EnterpriseDiscoveryResultCheckpoint? Checkpoint, Dictionary<long, EnterpriseDiscoveryResultReceipt> Receipts);

    private static object Receipt(string tenant, string workspace, string revision, RootFacts facts, string state, long eligibility) => new
    {
        key = new { tenantId = tenant, workspaceId = workspace, revisionId = revision },
        rootSha256 = facts.RootSha256, state, eligibilityRevision = eligibility,
        logicalFileCount = facts.LogicalFileCount, expandedBytes = facts.ExpandedBytes, storedBytes = facts.StoredBytes, artifactCount = facts.ArtifactCount
    };

    private static async Task<byte[]> ReadBytesAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static async Task<T?> ReadAsync<T>(HttpRequest request) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(await ReadBytesAsync(request), JsonSerializerOptions.Web); }
        catch (JsonException) { return null; }
    }

    private static async Task<JsonObject> ReadObjectAsync(HttpRequest request) =>
        JsonNode.Parse(await ReadBytesAsync(request)) as JsonObject ?? throw new BadHttpRequestException("A JSON object is required.");

    /// <summary>The totals of a signed root that publication receipts echo, read with the program's own canonical reader.</summary>
    private sealed record RootFacts(string RootSha256, long LogicalFileCount, long ExpandedBytes, long StoredBytes, long ArtifactCount, string CatalogRootSha256)
    {
        public static RootFacts? Read(byte[] bytes)
        {
            try
            {
                var envelope = WorkspaceRevisionCanonical.ReadRootEnvelope(bytes);
                var a = envelope.Root.Aggregates;
                return new(envelope.Signature.RootSha256, a.LogicalFileCount, a.ExpandedBytes, a.CatalogStoredBytes + a.ContentPackStoredBytes + a.StandaloneBlobStoredBytes,
                    a.CatalogArtifactCount + a.ContentPackCount + a.StandaloneBlobCount, envelope.Root.CatalogRoot.Sha256);
            }
            catch (WorkspaceRevisionContractException) { return null; }
        }

        /// <summary>Accepts the enum name in any case, with or without dashes ("content-pack", "ContentPack").</summary>
        public static int KindNumber(string token) => Enum.TryParse<WorkspaceRevisionArtifactKind>(token.Replace("-", ""), true, out var kind) ? (int)kind : 0;
        /// <summary>The route token ("standalone-blob") under which artifacts are published and downloaded.</summary>
        public static string KindToken(string kind) => WorkspaceRevisionArtifactStorageContract.KindToken((WorkspaceRevisionArtifactKind)KindNumber(kind));
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
