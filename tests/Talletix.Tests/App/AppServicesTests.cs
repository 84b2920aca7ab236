/*
 * Each test builds its services directly, without a DI container, and shares one SettingsDatabase
 * in a per-instance temp folder, so settings written by one test never reach another. The services
 * covered include help, the command palette, tours, hints, a queue source, the console log buffer
 * and OmniParser grouping. The workflow tests start JobsApi, an in-process Kestrel server on a
 * loopback port, and point the ApiBaseUrl setting at it. ApiClient reads that setting, and the
 * discovery and validation workflows make their calls through that client. The server records each
 * POST path, so the tests can check which calls were made.
 */
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talletix.Data;
using Talletix.Models;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.App;

/// <summary>
/// The desktop app's (part 004) services that run without WPF: help, commands, tours and hints,
/// the queue sources, the console buffer and the discovery/validation workflows.
/// </summary>
public sealed class AppServicesTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder for each class instance; xUnit creates one instance per test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-app-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsDatabase _settingsDb;

    public AppServicesTests()
    {
        Directory.CreateDirectory(_dir);
        // Tours and hints keep their state through an AppSettingsRepository over this database.
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
    }

    public void Dispose()
    {
        // The database is disposed before the pools are cleared and the folder is deleted. The
        // SQLite files would otherwise stay open and the delete could fail, and a failed delete is
        // ignored.
        _settingsDb.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void HelpService_LoadsArticlesAndExamplesByName()
    {
        var help = new HelpService();

        var article = help.LoadArticleContent("store-basics");
        Assert.StartsWith("# Store Basics", article);
        Assert.Contains("g.store.put", article);
        Assert.Contains("g.log", help.LoadExampleContent("hello-console", "lua"));
        // The languages come back in a fixed order: js, then lua, then janet.
        Assert.Equal(["js", "lua", "janet"], help.GetAvailableLanguages("peg-parsing"));

        // Every entry of the catalog has its content embedded.
        Assert.All(help.GetAllArticles(), a => Assert.DoesNotContain("Content not found", help.LoadArticleContent(a.Id)));
        // Every example lists js first and lua second; the test reads only those two with Take(2).
        Assert.All(help.GetAllExamples(), e => Assert.Equal(["js", "lua"], help.GetAvailableLanguages(e.Id).Take(2)));
    }

    [Fact]
    public async Task CommandRegistry_RegistersFindsAndRunsCommands()
    {
        var registry = new CommandRegistry();
        var runs = 0;
        registry.Register(new PaletteCommand { Id = "tab.new", Name = "New Tab", Category = CommandCategory.Tab, Execute = () => runs++ });
        registry.Register(new PaletteCommand { Id = "view.console", Name = "Toggle Console", Category = CommandCategory.View, Keywords = ["log", "output"] });
        // IsEnabled returns false, so executing this command must not add its 100 to runs.
        registry.Register(new PaletteCommand { Id = "dev.off", Name = "Open DevTools", Category = CommandCategory.Developer, IsEnabled = () => false, Execute = () => runs += 100 });

        Assert.Equal("tab.new", registry.Search("new").First().Id);
        Assert.Equal("view.console", Assert.Single(registry.Search("output")).Id);
        // "ntb" matches "New Tab" as letters in order (N, T, b). No other name has n, then t, then
        // b, so the result is a single command.
        Assert.Equal("tab.new", Assert.Single(registry.Search("ntb")).Id); // letters in order
        Assert.Empty(registry.Search("new zzz"));                           // every part must match

        await registry.ExecuteAsync("tab.new");
        await registry.ExecuteAsync("dev.off"); // disabled: neither runs nor counts as used
        // An unknown id is ignored without throwing.
        await registry.ExecuteAsync("missing");
        // Only tab.new ran: runs went from 0 to 1, and the disabled and unknown commands added
        // nothing.
        Assert.Equal(1, runs);
        Assert.Equal(["tab.new"], registry.RecentCommandIds);
        // With an empty query, the most recently used command comes first.
        Assert.Equal("tab.new", registry.Search("").First().Id);
    }

    [Fact]
    public void TourService_BuildsEveryTourAndRemembersCompletion()
    {
        var tours = new TourService(new AppSettingsRepository(_settingsDb));

        var all = tours.GetAllTours();
        // Nine tours are built, and each must have at least one step.
        Assert.Equal(9, all.Count);
        Assert.All(all, t => Assert.NotEmpty(t.Steps));
        Assert.Equal("app-overview", tours.GetTour("app-overview")!.Id);
        // GetTour builds a new Tour object on every call, so two lookups are never the same
        // instance.
        Assert.NotSame(tours.GetTour("workflows"), tours.GetTour("workflows"));
        Assert.Null(tours.GetTour("missing"));

        // Completion is stored through the settings repository, and ResetAll clears it for every
        // tour.
        tours.MarkCompleted("workflows");
        Assert.True(tours.IsCompleted("workflows"));
        tours.ResetAll();
        Assert.False(tours.IsCompleted("workflows"));
    }

    [Fact]
    public void HintService_ShowsADefaultHintOnceAndHonoursDismissal()
    {
        var hints = new HintService(new AppSettingsRepository(_settingsDb));
        DefaultHintRules.Register(hints, 9631);
        var shown = new List<string>();
        hints.HintRequested += rule => shown.Add(rule.Id);

        Assert.Contains("127.0.0.1:9631", hints.GetRule("mcp-connect-ai")!.Body);
        // Hint cards point at panes by the content ids the main window's panes carry.
        Assert.Equal("searchIndex", hints.GetRule("search-index-suggestion")!.TargetContentId);
        Assert.Equal("approvalcenter", hints.GetRule("tool-approval-tip")!.TargetContentId);
        // TriggerHint raises HintRequested; the handler above records the rule id.
        hints.TriggerHint("console-first-open");
        Assert.Equal(["console-first-open"], shown);
        // A rule that may be shown once cannot show again after RecordShown.
        hints.RecordShown("console-first-open");
        Assert.False(hints.CanShow("console-first-open")); // shown its one time

        // The global cooldown after the last hint suppresses the event, but CanShow still returns
        // true. The cooldown only limits triggering; it does not change whether a rule may be
        // shown.
        hints.TriggerHint("workspace-empty"); // within the global cooldown of the last hint
        Assert.Single(shown);
        Assert.True(hints.CanShow("workspace-empty"));
        hints.Dismiss("workspace-empty");
        Assert.False(hints.CanShow("workspace-empty"));

        // ResetAll clears both shown and dismissed state. A rule that was never registered still
        // cannot be shown.
        hints.ResetAll();
        Assert.True(hints.CanShow("console-first-open"));
        Assert.False(hints.CanShow("not-registered"));
    }

    [Fact]
    public async Task LocalQueueSource_ListsClaimsAndCommitsWorkspaceQueueItems()
    {
        using var repo = new ScriptQueueRepository(Path.Combine(_dir, "queue.db"));
        // The first payload carries a JSON number and a boolean, to check how field values are
        // typed; priority 5 is set on it.
        repo.Enqueue("urls", """{"url":"https://example.com","n":2,"ok":true}""", priority: 5);
        repo.Enqueue("urls", """{"url":"https://example.org"}""");
        var source = new LocalQueueSource(repo, "urls");

        var rows = await source.ListAsync();
        Assert.Equal(2, rows.Count);
        var first = rows.Single(r => (string?)r.Fields["url"] == "https://example.com");
        // JSON numbers come back as long (2L) and booleans as bool, not as strings.
        Assert.Equal(2L, first.Fields["n"]);
        Assert.Equal(true, first.Fields["ok"]);
        Assert.Equal(2, await source.CountAsync());

        var claimed = await source.DequeueAsync();
        Assert.NotNull(claimed);
        Assert.NotEqual("", claimed.EntryId);
        // Committing the claimed entry removes it, so the count drops from 2 to 1.
        await source.CommitAsync(claimed);
        Assert.Equal(1, await source.CountAsync());
        var states = await source.CountByStateAsync();
        // Only a lower bound is checked: the remaining entry must be counted in at least one
        // state.
        Assert.True(states.Values.Sum() >= 1);
    }

    [Fact]
    public void ConsoleLogBuffer_DropsOldestPastCapacityAndReportsDropsOnce()
    {
        var buffer = new ConsoleLogBatchBuffer(3);
        foreach (var n in Enumerable.Range(1, 5)) buffer.Enqueue("line " + n);

        var batch = buffer.Drain(2);
        Assert.Equal(["line 3", "line 4"], batch.Lines);
        Assert.Equal(2, batch.DroppedCount);
        Assert.True(batch.HasMore);
        var rest = buffer.Drain(10);
        Assert.Equal(["line 5"], rest.Lines);
        // The drop count is reset once it has been reported, so the second drain shows 0.
        Assert.Equal(0, rest.DroppedCount);
        Assert.False(buffer.HasItems);
        // A capacity of zero is rejected when the buffer is constructed.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ConsoleLogBatchBuffer(0));
    }

    [Fact]
    public void OmniParser_GroupsElementsByXYCutInReadingOrder()
    {
        static OmniParserElement Box(double x1, double y1, double x2, double y2) => new() { Type = "text", BoundingBox = [x1, y1, x2, y2] };
        // A header row, then two columns below it separated by a wide vertical gap.
        var elements = new List<OmniParserElement>
        {
            Box(0.60, 0.40, 0.90, 0.45), Box(0.05, 0.02, 0.95, 0.08),
            Box(0.05, 0.40, 0.30, 0.45), Box(0.05, 0.50, 0.30, 0.55), new() { Type = "icon" },
        };

        // Labels follow reading order: the header (index 1) is group 1, the left column (indexes 2
        // and 3) is group 2 and the right column (index 0) is group 3. The icon has no bounding
        // box and gets label 1. The columns are cut apart by the 0.30 to 0.60 horizontal gap,
        // which is far above 0.05.
        var labels = OmniParserService.GroupByXYCut(elements, 0.05);
        Assert.Equal([3, 1, 2, 2, 1], labels);
        // No gap is as wide as 0.99, so nothing is cut and every element, including the icon, is
        // labelled 1.
        Assert.Equal(elements.Count, OmniParserService.GroupByXYCut(elements, 0.99).Count(l => l == 1));
        Assert.Contains("== Group 2 ==", OmniParserService.FormatElementsGrouped(elements, labels));
    }

    [Fact]
    public async Task Workflows_QueuePortalsOldestFirstAndWalkJobsThroughVerifyAndArchive()
    {
        await using var api = await JobsApi.StartAsync();
        var settings = new AppSettingsRepository(_settingsDb);
        // ApiClient reads its base URL from this setting, so every call goes to the local JobsApi.
        settings.Set("ApiBaseUrl", api.Url);
        var client = new ApiClient(settings);
        using var sequences = new Talletix.Data.ActionSequenceStorage(Path.Combine(_dir, "sequences.db"));

        var discovery = new ListingDiscoveryWorkflow(client, sequences, null);
        Assert.True(await discovery.LoadPortalsAsync());
        // Only careers portals become entries, never-browsed companies first, indexed per company.
        Assert.Equal(["b-1", "a-1", "a-2"], discovery.Portals.Select(p => p.CareerLink.Id));
        // Portals[1] is a-1, portal 1 of Acme's 2.
        Assert.Equal((1, 2), (discovery.Portals[1].PortalIndex, discovery.Portals[1].TotalPortals));
        Assert.True(await discovery.MarkPortalBrowsedAsync(discovery.Portals[1]));
        // Marking a portal browsed posts to its company, a, not to the link.
        Assert.Equal("/companies/a/careers-browsed", api.Posts.Single());
        Assert.Equal((3, 1), (discovery.GetProgress().PortalsTotal, discovery.GetProgress().PortalsBrowsed));
        // The query string and the last path segment are dropped and replaced by *; text that is
        // not a URL gives a bare *.
        Assert.Equal("jobs.example.com/careers/*", discovery.GenerateUrlPattern("https://jobs.example.com/careers/42?x=1"));
        Assert.Equal("*", discovery.GenerateUrlPattern("not a url"));

        var validation = new JobValidationWorkflow(client);
        Assert.True(await validation.LoadJobsAsync());
        Assert.Equal(["j1"], validation.GetFilteredJobs(new Category { id = "c", name = "Engineering" }).Select(j => j.Id));
        // A category with a null id applies no filter, so all three jobs are returned.
        Assert.Equal(3, validation.GetFilteredJobs(new Category { id = null }).Count());
        var current = new List<string?>();
        var exhausted = false;
        validation.JobCompleted += job => current.Add(job?.Id);
        validation.QueueExhausted += () => exhausted = true;

        validation.StartQueue();
        // Verifying j1 moves the queue on to j2. JobCompleted reports each job as the queue leaves
        // it.
        Assert.True(await validation.VerifyJobAsync(validation.CurrentJob)); // j1 verified, on to j2
        Assert.True(await validation.ArchiveJobAsync(validation.CurrentJob)); // j2 archived, j3 moves up
        validation.SkipCurrentJob();                                          // past j3: queue ends
        Assert.Equal(["j1", "j2", "j3"], current);
        Assert.True(exhausted);
        Assert.False(validation.IsQueueActive);
        var progress = validation.GetProgress();
        // Total is 2 of the three loaded jobs, with one verified and one archived.
        Assert.Equal((2, 1, 1), (progress.Total, progress.Verified, progress.Archived));
        // JobsApi answers 404 for an unknown job id, and the verify call then returns false.
        Assert.False(await validation.VerifyJobAsync(new Job { Id = "unknown" })); // the API answers 404

        // With an empty base URL, LoadJobsAsync returns false.
        settings.Set("ApiBaseUrl", "");
        Assert.False(await new JobValidationWorkflow(client).LoadJobsAsync()); // no API configured
    }

    [Fact]
    public async Task JobValidation_ArchivingAnEarlierJobKeepsTheQueueOnItsCurrentJob()
    {
        await using var api = await JobsApi.StartAsync();
        var settings = new AppSettingsRepository(_settingsDb);
        settings.Set("ApiBaseUrl", api.Url);
        var validation = new JobValidationWorkflow(new ApiClient(settings));
        Assert.True(await validation.LoadJobsAsync());

        validation.StartQueue();
        validation.SkipCurrentJob();                                       // on to j2
        // Archiving j1 at index 0, before the current job, removes it from the list. The queue
        // still points at j2 rather than shifting to j3.
        Assert.True(await validation.ArchiveJobAsync(validation.Jobs[0])); // j1, before the current job
        Assert.Equal("j2", validation.CurrentJob?.Id);
    }

    /// <summary>The jobs back end the ApiClient calls, on 127.0.0.1 with in-memory data.</summary>
    private sealed class JobsApi : IAsyncDisposable
    {
        private readonly WebApplication _app;
        public List<string> Posts { get; } = [];
        public string Url { get; private set; } = "";

        private JobsApi(WebApplication app) => _app = app;

        public static async Task<JobsApi> StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the OS pick a free loopback port, so concurrent test runs do not
            // collide.
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
            var app = builder.Build();
            var api = new JobsApi(app);
            var known = new HashSet<string> { "j1", "j2", "j3" };
            app.MapGet("/companies", () => new object[]
            {
                new { id = "a", name = "Acme", careersLastBrowsedAt = "2024-01-01T00:00:00Z",
                      links = new[] { new { id = "a-1", type = "careersPortal", url = "https://acme.example/jobs" },
                                      new { id = "a-x", type = "homepage", url = "https://acme.example" },
                                      new { id = "a-2", type = "careersPortal", url = "https://acme.example/intern" } } },
                new { id = "b", name = "Beta", links = new[] { new { id = "b-1", type = "careersPortal", url = "https://beta.example/careers" } } },
                new { id = "c", name = "NoLinks" },
            });
            app.MapGet("/jobs", () => new object[]
            {
                new { id = "j1", title = "Engineer", categoryNames = new[] { "Engineering" } },
                new { id = "j2", title = "Designer", categoryNames = new[] { "Design" } },
                new { id = "j3", title = "Clerk" },
            });
            // One route answers every POST and records its path. Company actions always succeed;
            // job actions succeed only for j1 to j3 and give 404 for any other id.
            app.MapPost("/{kind}/{id}/{action}", (HttpContext ctx, string kind, string id) =>
            {
                api.Posts.Add(ctx.Request.Path.Value!);
                return kind == "companies" || known.Contains(id) ? Results.Ok() : Results.NotFound();
            });
            await app.StartAsync();
            // After start, the server addresses feature holds the address actually bound,
            // including the assigned port, which becomes ApiBaseUrl.
            api.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return api;
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
