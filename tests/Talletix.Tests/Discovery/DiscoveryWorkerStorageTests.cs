/*
 * Tests the discovery worker's on-disk stores against plain temporary directories through
 * LocalStateFiles. The result spool is written by a stream writer, sealed, then reopened. The
 * audit store and workspace history are checked for idempotent repeats and refusals. The recovery
 * journal contract is checked for encoding round trips and stage transitions. Each store is
 * disposed before a second instance reopens the same root, so the assertions read what reached
 * disk rather than in-memory state.
 */
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Semantics.Audit;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Discovery;

public class DiscoveryWorkerStorageTests
{
    /// <summary>
    /// JSON Schema for a listing: an array of objects, each needing a "url" string in URI format;
    /// every record appended below is one such object.
    /// </summary>
    private const string Listing = """{"type":"array","items":{"type":"object","properties":{"url":{"type":"string","format":"uri"}},"required":["url"]}}""";

    [Fact]
    public async Task Spool_keeps_a_sealed_stream_across_reopening()
    {
        using var directory = new TemporaryDirectory();
        var fixture = new DiscoveryFixture(Listing);
        var schema = fixture.Validator();
        var root = Path.Combine(directory.Path, "spool");
        EnterpriseDiscoveryResultCheckpoint sealedHead;
        // The spool is scoped to this block so it is disposed before the reopened instance reads
        // the same root.
        using (var spool = new DiscoveryResultSpool(root, new LocalStateFiles()))
        {
            var writer = await DiscoveryResultStreamWriter.CreateAsync(spool, schema, fixture.Work, 1);
            // The $$ raw string keeps single braces literal and interpolates only {{i}}, giving
            // urls /0 through /129.
            for (var i = 0; i < 130; i++) await writer.AppendAsync(Encoding.UTF8.GetBytes($$"""{"url":"https://example.com/{{i}}"}"""));
            // The header announces 130 records, matching the appends; the accepted transition
            // carries the sealed checkpoint compared after reopening.
            var transition = await writer.FinishAsync(DiscoveryFixture.Header(130), sourceObserved: true);
            Assert.True(transition.Accepted);
            sealedHead = transition.Checkpoint!;
        }
        using (var reopened = new DiscoveryResultSpool(root, new LocalStateFiles()))
        {
            // Checkpoints, seals and batches are addressed by the schema's work-input hash plus
            // the attempt number 1.
            Assert.Equal(sealedHead, await reopened.ReadCheckpointAsync(schema.WorkInputSha256, 1));
            Assert.NotNull(await reopened.ReadSealAsync(schema.WorkInputSha256, 1));
            // 130 records split as 128 in batch 0 and 2 in batch 1, so batch 1 ends with record
            // 129 and batch 2 does not exist.
            Assert.Equal(128, (await reopened.ReadBatchAsync(schema.WorkInputSha256, 1, 0))!.Records.Count);
            var last = (await reopened.ReadBatchAsync(schema.WorkInputSha256, 1, 1))!;
            Assert.Equal("https://example.com/129", last.Records[^1].GetProperty("url").GetString());
            Assert.Null(await reopened.ReadBatchAsync(schema.WorkInputSha256, 1, 2));
            // Beginning the same attempt again returns the stored head rather than a fresh stream,
            // so a restarted writer cannot overwrite the sealed result.
            await Assert.ThrowsAsync<InvalidDataException>(() => DiscoveryResultStreamWriter.CreateAsync(reopened, schema, fixture.Work, 1));
            // The refused CreateAsync left the stored head untouched.
            Assert.Equal(sealedHead, await reopened.ReadCheckpointAsync(schema.WorkInputSha256, 1));
        }
    }

    [Fact]
    public async Task Spool_stores_a_full_batch_whose_escaped_packet_exceeds_the_batch_limit()
    {
        using var directory = new TemporaryDirectory();
        var fixture = new DiscoveryFixture(Listing);
        var schema = fixture.Validator();
        // This test reads back through the same spool instance without reopening.
        using var spool = new DiscoveryResultSpool(Path.Combine(directory.Path, "spool"), new LocalStateFiles());
        var writer = await DiscoveryResultStreamWriter.CreateAsync(spool, schema, fixture.Work, 1);
        // 128 records of 4094 canonical bytes fill one batch; each '&' packs as \u0026, so the packet is 527032 bytes, over 512 KiB + 2 KiB.
        var record = Encoding.UTF8.GetBytes($$"""{"url":"https://example.com/?a=1&b=2&c=3&d=4&e={{new string('x', 4045)}}"}""");
        for (var i = 0; i < 128; i++) await writer.AppendAsync(record);
        Assert.True((await writer.FinishAsync(DiscoveryFixture.Header(128), sourceObserved: true)).Accepted);
        // Reading batch 0 shows the oversized packet was stored whole rather than refused or
        // split.
        var batch = (await spool.ReadBatchAsync(schema.WorkInputSha256, 1, 0))!;
        Assert.Equal(128, batch.Records.Count);
    }

    [Fact]
    public async Task Audit_store_keeps_one_entry_per_audit_id_and_refuses_a_changed_repeat()
    {
        using var directory = new TemporaryDirectory();
        var root = Path.Combine(directory.Path, "audit");
        // First event for run-1; the helper derives RedactedResult from the outcome, so changing
        // the outcome changes more than one field.
        var first = Event("run-1", "succeeded");
        using (var audit = new WorkerAuditStore(root, new LocalStateFiles()))
        {
            await audit.AppendAsync(first);
            // The same audit id with its effect listed twice is taken as a repeat, not a new
            // entry, since only two events are counted afterwards.
            await audit.AppendAsync(first with { Effects = ["discovery.execute", "discovery.execute"] });
            await audit.AppendAsync(Event("run-2", "failed"));
            // Same id with a different outcome, or with a result that is not JSON, is refused
            // rather than replacing the stored entry.
            await Assert.ThrowsAsync<InvalidDataException>(() => audit.AppendAsync(first with { Outcome = "failed" }));
            await Assert.ThrowsAsync<InvalidDataException>(() => audit.AppendAsync(first with { RedactedResult = "not json" }));
        }
        using var reopened = new WorkerAuditStore(root, new LocalStateFiles());
        var status = await reopened.ReadStatusAsync();
        // Only run-1 and run-2 are stored; neither repeat added an entry.
        Assert.Equal(2, status.EventCount);
        Assert.Equal(0, status.LegacyEntryCount);
    }

    [Fact]
    public void Workspace_history_preserves_once_and_refuses_a_workspace_over_its_quota()
    {
        using var directory = new TemporaryDirectory();
        var workspace = Path.Combine(directory.Path, "workspaces");
        var lease = new EnterpriseLeaseAuthorizationRequest("tenant-1", "node-1", "lease-1", "token-1");
        Directory.CreateDirectory(Path.Combine(workspace, "current"));
        // A 10,000-byte result file gives the preserved entry a known size.
        File.WriteAllBytes(Path.Combine(workspace, "current", "result.json"), new byte[10_000]);
        using (var history = new WorkerWorkspaceHistoryStore(workspace, new LocalStateFiles(), kind: WorkspaceHistoryDisposition.Completed))
        {
            // Preserving moves the "current" directory into history, which is why it no longer
            // exists afterwards.
            Assert.True(history.Preserve(lease, "current"));
            Assert.False(Directory.Exists(Path.Combine(workspace, "current")));
            // A repeat finds the retained entry; a source that never existed preserves nothing.
            Assert.True(history.Preserve(lease, "current"));
            Assert.False(history.Preserve(lease, "preparing"));
            var status = history.ReadStatus();
            Assert.Equal(1, status.Entries);
            // The reservation is larger than the file content alone, as the added 4096 shows.
            Assert.Equal(10_000 + 4096, status.ReservedBytes);
        }
        var big = Path.Combine(workspace, "current");
        Directory.CreateDirectory(big);
        File.WriteAllBytes(Path.Combine(big, "large.bin"), new byte[1024 * 1024]);
        // A second store over the same workspace, capped at 1 MiB, which the 1 MiB file alone
        // already fills.
        using var small = new WorkerWorkspaceHistoryStore(workspace, new LocalStateFiles(), maximumBytes: 1024 * 1024);
        // A new lease id keeps the call from being answered by the entry retained for lease-1, so
        // the quota check runs and refuses it.
        Assert.Throws<InvalidDataException>(() => small.Preserve(lease with { LeaseId = "lease-2" }, "current"));
        // A refused preserve leaves the source directory in place.
        Assert.True(Directory.Exists(big));
    }

    [Fact]
    public void Recovery_journal_round_trips_and_only_moves_stages_forward()
    {
        var fixture = new DiscoveryFixture(Listing);
        var authorization = new EnterpriseLeaseAuthorizationRequest("tenant-1", "node-1", "lease-1", "token-1");
        var now = DateTimeOffset.UtcNow;
        // A lease grant for the "api" kind with its closure identity taken from the fixture, valid
        // for two minutes from now.
        var grant = new EnterpriseLeaseGrant("lease-1", "token-1", "campaign-1", "batch-1", "unit-1", "workspace-1", "revision-1",
            DiscoveryFixture.ExtractorId, "api", EnterpriseDiscoveryWorkContract.RequiredCapabilities("api"), null, "example.com",
            null, null, fixture.Work, null,
            new WorkspaceRevisionLeaseClosureIdentity(fixture.Work.RevisionRootSha256, fixture.Closure.WorkInputSha256, new string('d', 64),
                1024, fixture.Closure.FileCount, fixture.Closure.ExpandedBytes, fixture.Closure.Artifacts.Count),
            1, now, now.AddMinutes(2));
        // Journal entry number 1 at stage "acquired", the only stage allowed for a first entry.
        var acquired = new DiscoveryRecoveryEntry(1, authorization, grant, "windows-discovery-v1-abc", "acquired");
        Assert.True(acquired.IsValid);
        var bytes = DiscoveryRecoveryJournalContract.Encode(acquired, "api");
        var decoded = DiscoveryRecoveryJournalContract.Decode(bytes, "api");
        Assert.True(DiscoveryRecoveryJournalContract.Same(acquired, decoded));
        // The encoded entry is bound to its kind; decoding it as "browser" is refused.
        Assert.Throws<InvalidDataException>(() => DiscoveryRecoveryJournalContract.Decode(bytes, "browser"));

        // A null previous entry means this is the journal's first entry.
        DiscoveryRecoveryJournalContract.RequireTransition(null, acquired, "api");
        var invoking = acquired with { Stage = "invoking" };
        DiscoveryRecoveryJournalContract.RequireTransition(acquired, invoking, "api");
        var failed = invoking with { Stage = "failure-pending", FailureCode = "invocation-interrupted" };
        // Moving into "failure-pending" takes a failure code along with the stage.
        DiscoveryRecoveryJournalContract.RequireTransition(invoking, failed, "api");
        // Stages never move back, a first entry must be "acquired", and the lease cannot change.
        Assert.Throws<InvalidDataException>(() => DiscoveryRecoveryJournalContract.RequireTransition(invoking, acquired, "api"));
        Assert.Throws<InvalidDataException>(() => DiscoveryRecoveryJournalContract.RequireTransition(null, invoking, "api"));
        Assert.Throws<InvalidDataException>(() => DiscoveryRecoveryJournalContract.RequireTransition(acquired,
            invoking with { Authorization = authorization with { LeaseToken = "token-2" } }, "api"));
        // FailureRequest carries the recorded failure code through.
        Assert.Equal("invocation-interrupted", failed.FailureRequest().FailureCode);
        // Changing the code to "timeout" makes the entry invalid.
        Assert.False((failed with { FailureCode = "timeout" }).IsValid);
    }

    /// <summary>
    /// Builds a high-risk discovery.execute audit event for tenant-1 and workspace-1, whose
    /// redacted result is JSON holding the outcome and a record count of 1.
    /// </summary>
    private static OperationalAuditEvent Event(string id, string outcome) =>
        new(id, DateTimeOffset.UtcNow, "tenant-1", "enterprise-node", "local", "discovery.execute", "execution", "invocation", "high",
            ["discovery.execute"], outcome, false, 0, "{}", JsonSerializer.Serialize(new { state = outcome, recordCount = 1 }), WorkspaceId: "workspace-1");
}
