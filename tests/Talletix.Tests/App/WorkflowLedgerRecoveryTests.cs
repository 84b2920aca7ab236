using System.IO;
using System.Text.Json;
using Talletix.Data;
using Talletix.Panels;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.App;

/// <summary>
/// The ledger console's "Requeue and Retry" and "Mark Retry Ready" guard, on a real ledger and
/// queue store.
/// </summary>
public sealed class WorkflowLedgerRecoveryTests : IDisposable
{
    /// <summary>
    /// The directory is unique per instance, so ledger.db and queue.db are never shared between
    /// tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-recovery-" + Guid.NewGuid().ToString("N"));

    public WorkflowLedgerRecoveryTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Pools are cleared first so open SQLite handles do not block deleting the directory.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void RequeueAndRetry_RestoresQueueWorkOnlyForEligibleItems()
    {
        using var ledger = new WorkflowLedgerRepository(Path.Combine(_dir, "ledger.db"));
        using var queue = new ScriptQueueRepository(Path.Combine(_dir, "queue.db"));
        // Every item starts dead in stage fetch, so only queue linkage tells them apart.
        WorkflowItem Upsert(string key, string metadata) => ledger.UpsertItem(new WorkflowItemUpsert
        {
            WorkflowName = "crawl", ItemKey = key, Stage = "fetch", State = "dead", MetadataJson = metadata
        });
        var orphaned = Upsert("a", """{"queueName":"pages","queuePayload":{"url":"https://example.test/a"}}""");
        var unlinked = Upsert("b", """{"note":"no queue"}""");
        var queued = Upsert("c", """{"queueName":"pages","queuePayload":{"url":"https://example.test/c"}}""");
        // The envelope is matched to c by workflow.itemId, not by payload: its url differs from
        // c's metadata.
        queue.Enqueue("pages", JsonSerializer.Serialize(new { payload = new { url = "c" }, workflow = new { itemId = queued.Id } }));
        WorkflowItem[] items = [orphaned, unlinked, queued];

        var preview = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, queue, items);
        // a has queue metadata and no live envelope, b has no metadata, and c is already queued.
        Assert.Equal((1, 1, 1), (preview.Requeueable, preview.MissingMetadata, preview.AlreadyQueued));
        // "a" is handed to a queue with no live work, so a ledger-only retry would strand it.
        Assert.False(WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(preview));
        // With only already-queued items nothing would be stranded, so a ledger-only retry is
        // allowed.
        Assert.True(WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(
            WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, queue, [queued])));

        var result = WorkflowLedgerQueueRecoveryHelper.RequeueAndMarkRetryReady(ledger, queue, items);

        // Only a is requeued. b and c are counted but left untouched, and nothing fails.
        Assert.Equal((3, 1, 1, 1, 0), (result.Requested, result.Requeued, result.MissingMetadata, result.AlreadyQueued, result.Failed));
        Assert.Equal("retry_ready", ledger.GetItemById(orphaned.Id).State);
        Assert.Equal("dead", ledger.GetItemById(unlinked.Id).State);
        var envelope = queue.List("pages", 0, 10).Select(item => JsonDocument.Parse(item.JsonData).RootElement)
            .Single(root => root.GetProperty("workflow").GetProperty("itemId").GetString() == orphaned.Id);
        Assert.Equal("https://example.test/a", envelope.GetProperty("payload").GetProperty("url").GetString());
        Assert.StartsWith("Requeued 1 of 3 item(s). Not requeued: b: No queue payload metadata", WorkflowLedgerQueueRecoveryHelper.FormatRequeueResultForOperator(result));

        // Once requeued, the item is already queued and is not requeued twice.
        Assert.Equal(WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued,
            WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(ledger, queue, [orphaned]).Items.Single().Status);
    }
}
