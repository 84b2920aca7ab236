/*
 * Tests several separate app services against real SQLite settings and history databases in a
 * temporary folder. The services covered are robots.txt compliance against a local HTTP server,
 * onboarding checklists, the console log buffer, queue inventory counts and a persistent search
 * index. Each test builds only the services it needs on the shared databases, and Dispose closes
 * both databases and clears the SQLite pool before it deletes the folder. The robots tests pin
 * down these rules: the Talletix group replaces the * group, the longer matching rule wins, $
 * anchors the end of the path, robots.txt is fetched once per site, 5xx disallows, 4xx allows, and
 * crawl delay spaces requests to one host.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

/// <summary>
/// The services of part 024, each built the way TalletixRuntimeServiceRegistration builds it, on a
/// temporary app-data/workspace folder.
/// </summary>
public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-services-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsDatabase _settingsDb;
    private readonly SqliteDatabase _historyDb;

    public ServicesTests()
    {
        Directory.CreateDirectory(_dir);
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
    }

    public void Dispose()
    {
        (_settingsDb as IDisposable)?.Dispose();
        (_historyDb as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// A fresh logger per call; lines that carry a task id are written into the shared history
    /// database.
    /// </summary>
    private ConsoleLogger CreateLogger() =>
        ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());

    [Fact]
    public async Task RobotsCompliance_FollowsTheTalletixGroupAndReportsCrawlDelay()
    {
        // Two groups: the * group disallows everything, while the Talletix group has its own
        // rules, and only that group is followed.
        using var site = RobotsSite(200, """
            User-agent: *
            Disallow: /

            User-agent: Talletix
            Disallow: /admin
            Allow: /admin/public
            Disallow: /*.pdf$
            Crawl-delay: 1
            """);
        var settings = new AppSettingsRepository(_settingsDb);
        var robots = new RobotsComplianceService(settings, CreateLogger());

        // /admin/users matches Disallow /admin, and the group's Crawl-delay of 1 comes back as one
        // second.
        var (allowed, delay) = await robots.CheckAsync(site.Url + "admin/users");
        Assert.False(allowed);
        Assert.Equal(TimeSpan.FromSeconds(1), delay);
        Assert.True((await robots.CheckAsync(site.Url + "admin/public/page")).allowed);   // longer Allow wins
        Assert.True((await robots.CheckAsync(site.Url + "news")).allowed);                // the * group does not apply
        Assert.False((await robots.CheckAsync(site.Url + "files/a.pdf")).allowed);
        Assert.True((await robots.CheckAsync(site.Url + "files/a.pdf?x=1")).allowed);      // $ anchors the end
        Assert.Equal(1, site.Requests);                                                      // fetched once, then cached

        // Setting Enabled persists as the string false, and every check then reports allowed.
        robots.Enabled = false;
        Assert.Equal("false", settings.Get("RobotsCompliance"));
        Assert.True((await robots.CheckAsync(site.Url + "admin/users")).allowed);
    }

    [Fact]
    public async Task RobotsCompliance_ServerErrorDisallowsAndClientErrorAllows()
    {
        // A 503 leaves the rules unknown, so the page is disallowed; a 404 means there is no
        // robots.txt, so the page is allowed.
        using var failing = RobotsSite(503, "");
        using var missing = RobotsSite(404, "");
        var robots = new RobotsComplianceService(new AppSettingsRepository(_settingsDb), CreateLogger());

        Assert.False((await robots.CheckAsync(failing.Url + "page")).allowed);
        Assert.True((await robots.CheckAsync(missing.Url + "page")).allowed);
        // A URL that is not http gets no robots check and is allowed.
        Assert.True((await robots.CheckAsync("file:///etc/passwd")).allowed);
    }

    [Fact]
    public async Task RobotsCompliance_CrawlDelayWaitsOnlyForTheSecondRequest()
    {
        var robots = new RobotsComplianceService(new AppSettingsRepository(_settingsDb), CreateLogger());
        var delay = TimeSpan.FromMilliseconds(300);
        var started = DateTime.UtcNow;
        // The first request to a host returns at once; the second waits until the delay has passed
        // since the first.
        await robots.ApplyCrawlDelayAsync("http://127.0.0.1:1/a", delay);
        Assert.True(DateTime.UtcNow - started < delay);
        await robots.ApplyCrawlDelayAsync("http://127.0.0.1:1/b", delay);
        // The 20 ms slack covers timer resolution.
        Assert.True(DateTime.UtcNow - started >= delay - TimeSpan.FromMilliseconds(20));
    }

    [Fact]
    public async Task RobotsCompliance_CrawlDelaySpacesConcurrentRequests()
    {
        var robots = new RobotsComplianceService(new AppSettingsRepository(_settingsDb), CreateLogger());
        var delay = TimeSpan.FromMilliseconds(300);
        // Primes the host's last request time, so both of the concurrent calls below have to wait.
        await robots.ApplyCrawlDelayAsync("http://127.0.0.1:1/a", delay);
        var started = DateTime.UtcNow;
        await Task.WhenAll(robots.ApplyCrawlDelayAsync("http://127.0.0.1:1/b", delay), robots.ApplyCrawlDelayAsync("http://127.0.0.1:1/c", delay));
        // The two calls are spaced one delay apart, so the later one ends at least 2 × 300 = 600
        // ms after start.
        Assert.True(DateTime.UtcNow - started >= 2 * delay - TimeSpan.FromMilliseconds(20));
    }

    [Fact]
    public void Checklists_FollowGoalsFlagsAndDismissal()
    {
        var settings = new AppSettingsRepository(_settingsDb);
        // Progress is computed from flags in settings plus navigation history, recent workspaces
        // and AI settings; the audit state here does nothing.
        var checklists = new ChecklistService(
            settings,
            new NavigationHistoryRepository(_historyDb),
            new RecentWorkspacesRepository(_settingsDb),
            new AiSettingsRepository(_settingsDb),
            new NoopChecklistMcpAuditState());

        // The WebAutomation goal selects getting-started and automation-basics but not
        // data-collection.
        var ids = checklists.GetChecklistsForGoals(UserGoals.WebAutomation).Select(c => c.Id).ToList();
        Assert.Contains("getting-started", ids);
        Assert.Contains("automation-basics", ids);
        Assert.DoesNotContain("data-collection", ids);

        // getting-started is offered even with no goals.
        var gettingStarted = checklists.GetChecklistsForGoals(UserGoals.None).Single(c => c.Id == "getting-started");
        var before = checklists.GetProgress(gettingStarted);
        string? changed = null;
        checklists.FlagChanged += key => changed = key;
        // Setting a flag raises FlagChanged with its key and completes one more item of
        // getting-started.
        checklists.SetFlag("Checklist_PaletteOpened");
        Assert.Equal("Checklist_PaletteOpened", changed);
        Assert.Equal(before.Completed + 1, checklists.GetProgress(gettingStarted).Completed);

        // Dismissal hides the checklist; ResetAll brings it back and also clears the flags.
        checklists.Dismiss("getting-started");
        Assert.DoesNotContain(checklists.GetChecklistsForGoals(UserGoals.None), c => c.Id == "getting-started");
        checklists.ResetAll();
        Assert.Contains(checklists.GetChecklistsForGoals(UserGoals.None), c => c.Id == "getting-started");
        Assert.False(checklists.HasFlag("Checklist_PaletteOpened"));
    }

    [Fact]
    public void ConsoleLog_KeepsTheLast500AndStoresTaskLines()
    {
        var taskLogs = new TaskLogRepository(_historyDb);
        var log = ConsoleLogger.CreateLazy(taskLogs, new ServiceCollection().BuildServiceProvider());
        LogEntry? seen = null;
        log.EntryLogged += entry => seen = entry;

        for (var i = 0; i < 510; i++) log.Log("INFO", "line " + i);
        // The third argument is a task id; such lines are also stored in the task log repository.
        log.Log("WARN", "from a task", "task-1");

        var recent = log.GetRecentLogs(1000);
        Assert.Equal(500, recent.Count);
        Assert.Equal("line 11", recent[0].Message);
        Assert.Equal("from a task", seen!.Message);
        var stored = Assert.Single(taskLogs.GetByTaskId("task-1"));
        Assert.Equal("WARN", stored.Level);
    }

    [Fact]
    public void QueueInventory_CountsEachQueueByState()
    {
        // Two items enqueued and one dequeued leave one pending and one checked out.
        using var queue = new ScriptQueueRepository(Path.Combine(_dir, "queue.db"));
        queue.Enqueue("jobs", "{}");
        queue.Enqueue("jobs", "{}");
        queue.Dequeue("jobs");

        // The extra names merge with the existing queues: JOBS folds into jobs, the blank name is
        // dropped, and extra is added; the expected order is extra, then jobs.
        var rows = QueueInventorySnapshotBuilder.Build(queue, ["extra", "JOBS", " "]);

        Assert.Equal(["extra", "jobs"], rows.Select(r => r.Name));
        var jobs = rows.Single(r => r.Name == "jobs");
        Assert.Equal((1, 1, 0), (jobs.PendingCount, jobs.CheckedOutCount, jobs.DeadLetterCount));
        // A token that is already canceled makes Build throw OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() =>
            QueueInventorySnapshotBuilder.Build(queue, null, new CancellationToken(true)));
    }

    [Fact]
    public void SearchIndex_IndexesQueriesByCollectionAndPersists()
    {
        var indexPath = Path.Combine(_dir, "search-index");
        // The first instance indexes and edits; a second instance on the same folder then shows
        // that the index persists.
        using (var service = new SearchIndexService(indexPath))
        {
            ISearchIndexService search = service;
            search.IndexDocument(new() { ["_collection"] = "pages", ["_key"] = "p1", ["title"] = "Hello world", ["body"] = "first page" });
            search.IndexDocument(new() { ["_collection"] = "pages", ["_key"] = "p2", ["title"] = "Other", ["body"] = "hello again" });
            search.IndexDocument(new() { ["_collection"] = "notes", ["_key"] = "n1", ["body"] = "hello note" });
            // The same collection and key replaces p1, so the count is three, not four, and hello
            // in pages now matches only p2.
            search.IndexDocument(new() { ["_collection"] = "pages", ["_key"] = "p1", ["title"] = "Replaced", ["body"] = "nothing" });

            Assert.Equal(3, search.CountDocuments(null));
            Assert.Equal(["p2"], search.Query("hello", 10, 0, "pages").Select(r => r.Key));
            // The field:term form searches one field, and the hit carries its stored fields.
            var title = Assert.Single(search.Search("title:replaced", 10, 0, null, null));
            Assert.Equal(("p1", "pages", "nothing"), (title.Key, title.Collection, title.Fields["body"]));
            // hello now matches p2 and n1; skipping one and taking one leaves exactly one hit.
            Assert.Single(search.Search("hello", 1, 1));

            search.DeleteByCollection("notes");
            Assert.Equal(["pages"], search.GetCollections());
        }

        using var reopened = new SearchIndexService(indexPath);
        Assert.Equal(2, reopened.Count("pages"));
        // The document is deleted by key alone.
        reopened.DeleteDocument("p2");
        Assert.Equal(1, reopened.Count(null));
        reopened.Clear();
        Assert.Equal(0, reopened.Count(null));
    }

    /// <summary>A site on 127.0.0.1 that serves one robots.txt answer.</summary>
    private static LocalHttpServer RobotsSite(int status, string body) =>
        new((request, _) => (request.Url!.AbsolutePath == "/robots.txt" ? status : 404, body), "text/plain");
}
