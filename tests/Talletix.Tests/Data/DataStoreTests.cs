/*
 * Exercises the data repositories directly against fresh database files in a per-test temporary
 * folder. It covers the script queue, the document store, captured results and their projection,
 * settings, history, the audit log and secrets. Each test opens and disposes its own files.
 * Dispose clears the SQLite pools before deleting the folder so open handles don't block removal.
 */
using System.IO;
using System.Text;
using Talletix.Data;
using Xunit;

namespace Talletix.Tests.Data;

public sealed class DataStoreTests : IDisposable
{
    /// <summary>
    /// A folder name made unique per test instance by a GUID.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-data-" + Guid.NewGuid().ToString("N"));

    public DataStoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ScriptQueue_EnqueueCheckoutCommitDeferAndDeadLetter()
    {
        using var queue = new ScriptQueueRepository(Path.Combine(_dir, "queue.db"));
        queue.Enqueue("jobs", """{"n":1}""", priority: 1, maxRetries: 2, groupKey: "a");
        queue.Enqueue("jobs", """{"n":2}""", priority: 2, maxRetries: 2, groupKey: "b");
        // "bad-name" is refused as a queue name.
        Assert.Throws<ArgumentException>(() => queue.Enqueue("bad-name", "{}"));

        var first = queue.Dequeue("jobs")!.Value;            // fifo: higher priority first
        Assert.Equal("""{"n":2}""", first.Item.JsonData);
        // Commit removes the item, leaving one in the queue.
        queue.Commit(first.CheckoutId);
        Assert.Equal(1, queue.Count("jobs"));

        var second = queue.Dequeue("jobs")!.Value;
        // Defer returns the deferred item with its group key intact.
        var deferred = queue.Defer(second.CheckoutId, DateTimeOffset.UtcNow.AddHours(1), "later");
        Assert.Equal("a", deferred.GroupKey);
        Assert.Null(queue.Dequeue("jobs"));                   // its group is held

        queue.Enqueue("fail", "{}", maxRetries: 2);
        // With maxRetries 2, the first abort returns false and the item comes back. The second
        // abort returns true and moves it to dead letter with "boom" as its last error.
        Assert.False(queue.Abort(queue.Dequeue("fail")!.Value.CheckoutId, "boom"));
        Assert.True(queue.Abort(queue.Dequeue("fail")!.Value.CheckoutId, "boom"));
        var dead = Assert.Single(queue.GetDeadLetterItems("fail", 0, 10));
        Assert.Equal("boom", dead.Item.LastError);
        queue.RetryDeadLetterItem(dead.Id);
        // Retrying the dead-letter item puts it back in its queue.
        Assert.Equal(1, queue.Count("fail"));
        // Both queue names come back, in alphabetical order here.
        Assert.Equal(new[] { "fail", "jobs" }, queue.GetQueueNames());
    }

    [Fact]
    public void ScriptQueue_RoundRobinAlternatesGroups()
    {
        using var queue = new ScriptQueueRepository(Path.Combine(_dir, "rr.db"));
        // Two items in group a and one in b. Round-robin takes a, then b, then the remaining a,
        // instead of both a items first.
        foreach (var (n, group) in new[] { (1, "a"), (2, "a"), (3, "b") })
            queue.Enqueue("rr", $$"""{"n":{{n}}}""", groupKey: group);
        var groups = Enumerable.Range(0, 3)
            .Select(_ => queue.Dequeue("rr", "round-robin")!.Value.Item.GroupKey)
            .ToArray();
        Assert.Equal(new[] { "a", "b", "a" }, groups);
        // An unknown strategy name throws.
        Assert.Throws<ArgumentException>(() => queue.Dequeue("rr", "random"));
    }

    [Fact]
    public void ScriptStore_UpsertQueryAndSearch()
    {
        using var store = new ScriptStoreRepository(Path.Combine(_dir, "store.db"));
        store.Upsert("orders", "o1", """{"status":"open","customer":{"name":"Ada"}}""");
        store.Upsert("orders", "o2", """{"status":"closed"}""");
        // The CreatedAt from the first insert must survive a later upsert of the same key.
        var created = store.GetByKey("orders", "o1")!.CreatedAt;
        store.Upsert("orders", "o1", """{"status":"open","customer":{"name":"Ada Lovelace"}}""");

        Assert.Equal(created, store.GetByKey("orders", "o1")!.CreatedAt);
        // The lowercase search term matches the updated nested name, so only o1 is found.
        Assert.Equal("o1", Assert.Single(store.Search("orders", "lovelace", 0, 10)).Key);
        // Both filters apply: status equals open and customer.name exists, which only o1 meets.
        var query = StoreDocumentQuery.Empty with
        {
            EqualsTo = new Dictionary<string, LiteDB.BsonValue> { ["status"] = "open" },
            Exists = ["customer.name"]
        };
        Assert.Equal("o1", Assert.Single(store.Query("orders", query)).Key);
        // A JSON array is not an object document and is rejected.
        Assert.Throws<ArgumentException>(() => store.Upsert("orders", "x", "[1,2]"));
        Assert.Equal(2, store.Count("orders"));
    }

    [Fact]
    public void CapturedResults_UpsertByIdempotencyKeyQueryAndSummary()
    {
        using ICapturedResultRepository results = new CapturedResultRepository(Path.Combine(_dir, "captured-results.db"));
        var saved = results.Upsert(new CapturedResultUpsert { IdempotencyKey = "k1", Status = "completed", QueueName = "q", TaskId = "t1", PayloadJson = "{\"a\":1}" });
        // The same idempotency key updates the existing row: Created is false, the id is unchanged
        // and the status becomes failed. The third row has no key and becomes a new row.
        var again = results.Upsert(new CapturedResultUpsert { IdempotencyKey = "k1", Status = "failed", QueueName = "q", TaskId = "t1" });
        results.Upsert(new CapturedResultUpsert { Status = "completed", QueueName = "other", PayloadTooLarge = true });

        Assert.True(saved.Created);
        Assert.False(again.Created);
        Assert.Equal(saved.ResultId, again.ResultId);
        Assert.Equal("failed", results.GetByTaskId("t1")!.Status);
        var page = results.Query(new CapturedResultQuery { QueueName = "q", Take = 10 });
        // Total counts both rows, filtered counts only queue q, and a page of 10 holds it, so
        // HasMore is false.
        Assert.Equal((2, 1, false), (page.TotalCount, page.FilteredCount, page.HasMore));
        var summary = results.GetSummary(new CapturedResultQuery());
        // Across all rows: one completed, one failed, one flagged too large, spread over two
        // queues.
        Assert.Equal((2, 1, 1, 1), (summary.FilteredCount, summary.CompletedCount, summary.FailedCount, summary.PayloadTooLargeCount));
        Assert.Equal(2, summary.CountsByQueue.Count);
    }

    [Fact]
    public void CapturedResults_StoredRowProjectsThroughAdapter()
    {
        using ICapturedResultRepository results = new CapturedResultRepository(Path.Combine(_dir, "captured-results.db"));
        var saved = results.Upsert(new CapturedResultUpsert { Status = "completed", SourceKind = "worker", RunId = "run-7", LedgerItemId = "item-3", PayloadJson = "{\"a\":1}" });

        // Reads the stored row back and converts it to projector input. Its CreatedAt comes back
        // with a zero offset.
        var input = results.GetById(saved.ResultId).ToProjectionInput();
        var outcome = new Talletix.Semantics.Results.CapturedResultProjector().Project(input);

        Assert.Equal(("run-7", "item-3", TimeSpan.Zero), (input.RunId, input.LedgerItemId, input.CreatedAt.Offset));
        // The projection must equal this exact record built from the saved id.
        Assert.Equal(new Talletix.Semantics.Results.CapturedResultProjection(saved.ResultId, "completed", "available", 7), outcome.Projection);
        // An empty source kind makes the projector reject the input.
        Assert.False(new Talletix.Semantics.Results.CapturedResultProjector().Project(input with { SourceKind = "" }).IsAccepted);
    }

    [Fact]
    public void Settings_AppAiAndRecentWorkspaces()
    {
        using var settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        var app = new AppSettingsRepository(settingsDb);
        app.Set("RetentionDays", 3);
        app.Set("Theme", "dark");
        // Values round-trip by type, and a missing key returns the supplied default of 7.
        Assert.Equal(3, app.Get<int>("RetentionDays", 7));
        Assert.Equal(7, app.Get<int>("Missing", 7));
        Assert.Equal("dark", app.Get<string>("Theme"));
        Assert.True(app.Delete("Theme"));
        Assert.Null(app.Get("Theme"));

        var ai = new AiSettingsRepository(settingsDb);
        // Before anything is saved, Load returns ollama as the provider.
        Assert.Equal("ollama", ai.Load().LlmProvider);
        ai.Save(new AiSettings { LlmProvider = "gguf", LlamaGpuLayers = 0 });
        Assert.Equal(("gguf", 0), (ai.Load().LlmProvider, ai.Load().LlamaGpuLayers));

        var recent = new RecentWorkspacesRepository(settingsDb);
        // Twelve workspaces are opened with short pauses so their timestamps differ. The list
        // keeps the 10 most recent, newest first, so /ws/11 leads and /ws/0 drops out.
        for (var i = 0; i < 12; i++)
        {
            recent.RecordOpened($"/ws/{i}", $"ws{i}");
            Thread.Sleep(2);
        }
        var list = recent.GetRecent().ToList();
        Assert.Equal(10, list.Count);
        Assert.Equal("/ws/11", list[0].Path);
        Assert.DoesNotContain(list, w => w.Path == "/ws/0");
    }

    [Fact]
    public void History_NavigationTrafficAndTaskLogs()
    {
        using var db = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        var navigation = new NavigationHistoryRepository(db);
        navigation.Insert(new NavigationEntry { Url = "https://example.test/a", Title = "A", TabId = "t1", Timestamp = DateTime.UtcNow.AddDays(-3) });
        navigation.Insert(new NavigationEntry { Url = "https://example.test/b", Title = "B", TabId = "t1", Timestamp = DateTime.UtcNow });
        // The URL fragment /b matches one entry, with null passed for the other filters.
        Assert.Single(navigation.Search("/b", null!, null, null, 0, 10));
        // Cutting off at one day ago removes only the three-day-old entry.
        Assert.Equal(1, navigation.DeleteOlderThan(DateTime.UtcNow.AddDays(-1)));

        var captureDir = Path.Combine(_dir, "capture");
        var traffic = new NetworkTrafficRepository(db, captureDir);
        var body = Encoding.UTF8.GetBytes(new string('x', 5000));
        // A 5000-byte body is written under the capture folder and read back byte for byte.
        traffic.Insert(new NetworkTrafficEntry { Method = "GET", Url = "https://example.test/data", ResponseStatusCode = 200, ResponseBody = body, Timestamp = DateTime.UtcNow });
        var stored = Assert.Single(traffic.Search(null!, "GET", 200, 299, null!, null!, null, null, 0, 10));
        Assert.Equal(body, traffic.GetById(stored.Id)!.ResponseBody);
        Assert.NotEmpty(Directory.GetFiles(captureDir, "*", SearchOption.AllDirectories));
        // Clear returns the number of rows removed.
        Assert.Equal(1, traffic.Clear());

        var logs = new TaskLogRepository(db);
        logs.Insert(new TaskLogEntry { TaskId = "task", Level = "INFO", Message = "one", Timestamp = DateTime.UtcNow.AddDays(-10) });
        logs.Insert(new TaskLogEntry { TaskId = "task", Level = "ERROR", Message = "two", Timestamp = DateTime.UtcNow });
        // Both entries for the task come back, the older one first.
        Assert.Equal(["one", "two"], logs.GetByTaskId("task").Select(e => e.Message));
        // Only the ten-day-old entry is older than seven days.
        Assert.Equal(1, logs.DeleteOlderThan(DateTime.UtcNow.AddDays(-7)));
    }

    [Fact]
    public void McpAudit_InsertFilterAndCount()
    {
        using var db = new AuditSqliteDatabase(Path.Combine(_dir, "audit.sqlite"));
        var audit = new McpAuditRepository(db);
        audit.Insert(new McpAuditEntry { ToolName = "navigate", Source = "remoteOps", RemoteOpsMethod = "browser.navigate", Timestamp = DateTime.UtcNow, SessionId = "s" });
        audit.Insert(new McpAuditEntry { ToolName = "click", Source = "remoteOps", RemoteOpsMethod = "browser.click", IsDenied = true, Timestamp = DateTime.UtcNow, SessionId = "s" });
        audit.Insert(new McpAuditEntry { ToolName = "click", Source = "mcp", RemoteOpsMethod = "browser.click", IsError = true, ErrorMessage = "x", Timestamp = DateTime.UtcNow, SessionId = "s" });

        var remoteOps = new McpAuditQuery(Source: "remoteOps");
        Assert.Equal(2, audit.Count(remoteOps));
        // DeniedOnly narrows the two remoteOps entries to the denied click.
        Assert.Equal(1, audit.Count(remoteOps with { DeniedOnly = true }));
        Assert.Equal(3, audit.Count());
        // Grouping by method counts browser.click across both sources as 2, and an unsupported
        // grouping field throws.
        Assert.Equal(2, audit.CountBy(new McpAuditQuery(), "method", 10).Single(p => p.Key == "browser.click").Value);
        Assert.Throws<ArgumentException>(() => audit.CountBy(new McpAuditQuery(), "Parameters", 10));
    }

    [Fact]
    public void Secrets_RepositoryKeepsNamesUnique()
    {
        using var secrets = new SecretsRepository(Path.Combine(_dir, "secrets.db"));
        var secret = new Secret { Name = "api", Type = "generic" };
        secret.SetValue(string.Empty);                        // no data protection needed for an empty value
        secrets.Insert(secret);
        Assert.True(secrets.NameExists("api"));
        // With the secret's own id excluded, the name counts as free.
        Assert.False(secrets.NameExists("api", secret.Id));
        Assert.Equal(string.Empty, secrets.GetByName("api")!.GetDecryptedValue());
        // A second secret with the same name makes LiteDB throw.
        Assert.ThrowsAny<LiteDB.LiteException>(() => secrets.Insert(new Secret { Name = "api" }));
    }
}
