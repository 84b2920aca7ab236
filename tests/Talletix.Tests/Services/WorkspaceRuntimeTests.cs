/*
 * Covers opening, switching and closing workspaces and what is loaded from them: stores, tools,
 * script paths, extractor and monitor manifests, events.json triggers and the operational event
 * bus. Each test builds its own workspace folder under a per-instance temp directory and its own
 * services; only the history database behind the logger is shared. Triggers and stores are checked
 * through side effects, with scripts writing records to the workspace store and the test polling
 * until they appear. Dispose closes the history database and clears SQLite pools before the
 * recursive delete.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Services;

// The test project also references Talletix.Workspace.*, whose namespace would hide the type.
using Workspace = Talletix.Data.Workspace;

/// <summary>
/// Opening and closing workspaces, their stores and their events.json triggers, with the services
/// built the way TalletixRuntimeServiceRegistration builds them.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class WorkspaceRuntimeTests : IDisposable
{
    /// <summary>
    /// One folder per test instance, named with an "N"-format GUID, so runs never collide.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-runtime-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;

    public WorkspaceRuntimeTests()
    {
        Directory.CreateDirectory(_dir);
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
    }

    public void Dispose()
    {
        (_historyDb as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every call makes a new logger over the same history database and an empty service provider.
    /// </summary>
    private ConsoleLogger CreateLogger() =>
        ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());

    private Workspace NewWorkspace(string name)
    {
        var workspace = new Workspace(Path.Combine(_dir, name), new PhysicalFileSystem());
        workspace.EnsureStructure();
        return workspace;
    }

    [Fact]
    public void WorkspaceServices_OpenSwitchAndCloseTheWorkspaceStores()
    {
        using var events = new OperationalEventBus();
        var published = new List<IOperationalEvent>();
        // Every published event lands in this list, so opens and closes can be counted at the end.
        using var subscription = events.ObserveAll().Subscribe(published.Add);
        var strategies = new StrategyRegistry();
        var log = CreateLogger();
        var tools = new WorkspaceToolRegistry(log, new PhysicalFileSystem());
        using var factory = new WorkspaceServiceFactory(strategies, events);
        using var manager = new WorkspaceServiceManager(tools, factory, strategies, log, events);

        var first = NewWorkspace("first");
        // One valid tool and one with an empty name; only "greet" ends up registered.
        File.WriteAllText(first.GetAbsolutePath("tools.json"), """{"tools":[{"name":"greet","script":"greet.js"},{"name":"","script":"x.js"}]}""");
        manager.OnWorkspaceChanged(first);

        Assert.Same(first, manager.CurrentWorkspace);
        Assert.NotNull(manager.Store);
        Assert.NotNull(manager.Search);
        Assert.NotNull(manager.WorkflowLedger);
        Assert.NotNull(manager.CapturedResults);
        Assert.NotNull(manager.Operations);
        // Opening the ledger creates its database file inside the workspace.
        Assert.True(File.Exists(first.GetAbsolutePath("workflow-ledger.db")));
        Assert.Equal("greet", Assert.Single(tools.GlobalTools).Name);

        // A queues.json strategy script is compiled by the factory on first use.
        strategies.Register("largest-n", StrategyRegistry.StrategyKind.Inline, """
            function selectNext(state) {
              var best = null;
              state.pending.forEach(function (item) {
                if (best === null || JSON.parse(item.payload).n > JSON.parse(best.payload).n) best = item;
              });
              return best === null ? null : best.id;
            }
            """);
        var queue = manager.Queue!;
        queue.Enqueue("jobs", """{"n":1}""");
        queue.Enqueue("jobs", """{"n":3}""");
        queue.Enqueue("jobs", """{"n":2}""");
        // With rows n=1, n=3, n=2, the strategy takes n=3; a dequeue without a strategy then
        // returns the n=1 row.
        Assert.Contains("\"n\":3", queue.Dequeue("jobs", "largest-n")!.Value.Item.JsonData);
        Assert.Contains("\"n\":1", queue.Dequeue("jobs")!.Value.Item.JsonData);

        // The active workflow is set before the switch so the test can show it survives it.
        manager.SetActiveWorkflow("orders");
        var second = NewWorkspace("second");
        manager.OnWorkspaceChanged(second);
        // The second workspace has its own queue store, so the "jobs" rows from the first are not
        // visible.
        Assert.Equal(0, manager.Queue!.Count("jobs"));
        Assert.Empty(tools.GlobalTools);
        Assert.Equal("orders", manager.ActiveWorkflowName);   // a workspace switch keeps the name

        // The "unset" sentinel tells a null notification apart from no notification at all.
        string? activeAfterClose = "unset";
        manager.ActiveWorkflowChanged += name => activeAfterClose = name;
        // Closing drops the workspace and its stores, clears the active workflow (notifying with
        // null) and empties the strategy registry.
        manager.OnWorkspaceClosed();
        Assert.Null(manager.CurrentWorkspace);
        Assert.Null(manager.Queue);
        Assert.Null(manager.Operations);
        Assert.Null(manager.ActiveWorkflowName);
        Assert.Null(activeAfterClose);
        Assert.Empty(strategies.Names);
        // Two opens (first, second) and one close were published.
        Assert.Equal(2, published.OfType<WorkspaceOpenedEvent>().Count());
        Assert.Single(published.OfType<WorkspaceClosedEvent>());
        Assert.Throws<InvalidOperationException>(manager.ReloadWorkflowLedgerSchema);
    }

    [Fact]
    public void WorkspaceServices_AStoreThatFailsToOpenLeavesTheOthersOpen()
    {
        var workspace = NewWorkspace("broken");
        // A folder named queue.db stops the queue store from opening its file.
        Directory.CreateDirectory(workspace.GetAbsolutePath("queue.db"));   // a folder where the file should be
        // No tool registry, no strategies and no event bus; the factory uses its default
        // constructor.
        using var manager = new WorkspaceServiceManager(null, new WorkspaceServiceFactory(), null, CreateLogger());

        manager.OnWorkspaceChanged(workspace);

        // Only the queue is missing; the store and ledger opened anyway.
        Assert.Null(manager.Queue);
        Assert.NotNull(manager.Store);
        Assert.NotNull(manager.WorkflowLedger);
    }

    [Fact]
    public void Workspace_ResolvesScriptsInsideTheWorkspaceOnly()
    {
        var workspace = NewWorkspace("paths");
        var workflow = Path.Combine(workspace.WorkflowsPath, "orders");
        Directory.CreateDirectory(Path.Combine(workflow, "scripts"));
        File.WriteAllText(Path.Combine(workflow, "scripts", "run.js"), "");
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "shared.js"), "");
        File.WriteAllText(Path.Combine(_dir, "outside.js"), "");
        Directory.CreateDirectory(Path.Combine(workspace.WorkflowsPath, "paused"));
        // The marker file disables "paused" while it stays listed among the workflow names.
        File.WriteAllText(Path.Combine(workspace.WorkflowsPath, "paused", Workspace.DisabledMarkerFileName), "");

        // A relative path is looked up in the workflow folder first; shared.js, absent there,
        // resolves in the workspace's ScriptsPath.
        Assert.Equal(Path.Combine(workflow, "scripts", "run.js"), workspace.ResolveScriptPath("scripts/run.js", workflow));
        Assert.Equal(Path.Combine(workspace.ScriptsPath, "shared.js"), workspace.ResolveScriptPath("shared.js", workflow));
        // A path climbing out of the workspace and a missing file both resolve to null.
        Assert.Null(workspace.ResolveScriptPath("../outside.js"));
        Assert.Null(workspace.ResolveScriptPath("missing.js", workflow));
        Assert.Equal(["orders", "paused"], workspace.GetWorkflowNames());
        var orders = workspace.GetWorkflows().First();
        // "orders" is enabled and counts its one script, scripts/run.js.
        Assert.Equal((true, 1), (orders.Enabled, orders.ScriptCount));
        Assert.False(workspace.IsWorkflowEnabled("paused"));
    }

    [Fact]
    public void ExtractorDescriptors_LoadFromExtractorsJsonAndDescriptorFilesWithProfiles()
    {
        var workspace = NewWorkspace("extractors");
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "jobs.js"), "");
        // Four entries: a full one using the profile, a duplicate "jobs", one whose path escapes
        // the workspace, and one without an id.
        File.WriteAllText(workspace.GetAbsolutePath("extractors.json"), """
            {"version": 1,
             "profiles": {"browser-list": {"implementationKind": "script", "sideEffects": ["browser.navigate"], "certifiable": true}},
             "extractors": [
               {"id": "jobs", "name": "Job list", "profile": "browser-list", "implementationPath": "scripts/jobs.js", "targetDomains": ["jobs.example"]},
               {"id": "jobs", "implementationPath": "scripts/jobs.js"},
               {"id": "escape", "implementationPath": "../outside.js"},
               {"name": "no id"}
             ]}
            """);
        var workflow = Path.Combine(workspace.WorkflowsPath, "hr");
        Directory.CreateDirectory(workflow);
        // Per-workflow *.extractor.json files load as well; detail.js is never created.
        File.WriteAllText(Path.Combine(workflow, "detail.extractor.json"), """{"id": "detail", "implementationPath": "detail.js"}""");
        using var services = new WorkspaceServiceManager(null, new WorkspaceServiceFactory(), null, CreateLogger());
        var descriptors = new ExtractorDescriptorService(services, new ExtractorDescriptorManifestRepository(new PhysicalFileSystem()), CreateLogger());
        // With no workspace open the result reports no manifest.
        Assert.False(descriptors.LoadCurrentWorkspace().Exists);   // no workspace open

        services.OnWorkspaceChanged(workspace);
        var result = descriptors.ReloadCurrentWorkspace();

        Assert.True(result.Exists);
        // The first "jobs", the escaping entry and the workflow descriptor are kept; the duplicate
        // and the id-less entry are dropped.
        Assert.Equal(["jobs", "escape", "detail"], result.Extractors.Select(e => e.Id));
        var jobs = result.Extractors[0];
        // "name" becomes Label, the profile supplies the kind and certifiable flag, and the first
        // target domain becomes Domain.
        Assert.Equal(("Job list", "script", true, true, "jobs.example"), (jobs.Label, jobs.ImplementationKind, jobs.Certifiable, jobs.ImplementationPathExists, jobs.Domain));
        Assert.Equal(["browser.navigate"], jobs.SideEffects);   // taken from the profile
        Assert.False(result.Extractors[1].ImplementationPathIsSafe);
        // SourcePath is workspace-relative with forward slashes.
        Assert.Equal("workflows/hr/detail.extractor.json", result.Extractors[2].SourcePath);
        Assert.Equal(3, result.ErrorCount);                      // duplicate id, escaping path, missing id
        Assert.Equal(1, result.WarningCount);                    // detail.js is missing
        // The same result object comes back until the workspace changes.
        Assert.Same(result, descriptors.LoadCurrentWorkspace()); // cached until the workspace changes
    }

    [Fact]
    public void SourceMonitors_LoadTargetsFromMonitorsJson()
    {
        var workspace = NewWorkspace("monitors");
        using var services = new WorkspaceServiceManager(null, new WorkspaceServiceFactory(), null, CreateLogger());
        var monitors = new SourceMonitorDescriptorService(services, new SourceMonitorManifestRepository(new PhysicalFileSystem()), CreateLogger());
        services.OnWorkspaceChanged(workspace);
        // The workspace is open but has no monitors.json yet.
        Assert.False(monitors.LoadCurrentWorkspace().Exists);

        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "prices.js"), "");
        // "prices" has a web source, a browser.navigate side effect and disabled hourly
        // monitoring; "feed" escapes the workspace; the last has no id.
        File.WriteAllText(workspace.GetAbsolutePath("monitors.json"), """
            {"version": 1, "targets": [
              {"id": "prices", "label": "Price page", "implementationPath": "scripts/prices.js", "sideEffects": ["browser.navigate"],
               "source": {"kind": "web", "url": "http://127.0.0.1:1/prices"}, "signalKeys": ["price"],
               "monitoring": {"intervalMinutes": 60, "enabled": false}},
              {"id": "feed", "implementationPath": "../feed.js"},
              {"label": "no id"}
            ]}
            """);
        var result = monitors.ReloadCurrentWorkspace();

        Assert.Equal(["prices", "feed"], result.Targets.Select(t => t.Id));
        var prices = result.Targets[0];
        // "prices" is classed browser and gets mode "quick" without declaring one; the timeout
        // falls back to the repository default.
        Assert.Equal(("browser", true, 60, false, "quick"), (prices.ExecutionFamily, prices.ImplementationPathExists, prices.MonitoringPolicy.IntervalMinutes, prices.MonitoringPolicy.Enabled, prices.MonitoringPolicy.Mode));
        Assert.Equal(("http://127.0.0.1:1/prices", SourceMonitorManifestRepository.DefaultTimeoutMs), (prices.Source.Url, prices.TimeoutMs));
        // "feed", with no side effects, is classed api.
        Assert.Equal("api", result.Targets[1].ExecutionFamily);
        Assert.False(result.Targets[1].ImplementationPathIsSafe);
        Assert.Equal((2, 0), (result.ErrorCount, result.WarningCount));   // the escaping path and the missing id
    }

    [Fact]
    public async Task EventTriggers_RunTheScriptsOfMatchingEvents()
    {
        var workspace = NewWorkspace("events");
        // page.js marks the url-match hit in the "hits" store.
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "page.js"), "g.store.put('hits', 'page', { hit: true });");
        // Only the first two triggers are valid: the third dom-mutation has no selector and the
        // fourth names a "buffer" strategy.
        File.WriteAllText(workspace.GetAbsolutePath("events.json"), """
            {"triggers": [
              {"event": "url-match", "pattern": "http://127.0.0.1:1/items/*", "script": "page.js"},
              {"event": "dom-mutation", "script": "price.js", "selector": "#price", "pattern": "http://127.0.0.1:1/items/**"},
              {"event": "dom-mutation", "script": "nothing.js"},
              {"event": "dom-mutation", "script": "bad.js", "selector": "#a", "strategy": "buffer"}
            ]}
            """);
        var workflow = Path.Combine(workspace.WorkflowsPath, "orders");
        Directory.CreateDirectory(workflow);
        File.WriteAllText(Path.Combine(workflow, "tab.js"), "g.store.put('hits', 'tab', { hit: true });");
        // A workflow's own events.json is loaded separately into the workflow triggers.
        File.WriteAllText(Path.Combine(workflow, "events.json"), """{"triggers": [{"event": "tab-created", "script": "tab.js"}]}""");

        using var store = new ScriptStoreRepository(workspace.GetAbsolutePath("store.db"));
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        // The task manager here has no event bus, only the engine factory and language detection.
        var tasks = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), language: registry.DetectLanguage);
        // Trigger scripts get their context from StoreContextFactory, so they see only this store.
        var dispatcher = new ScriptEventDispatcher(tasks, new StoreContextFactory(store), CreateLogger(), new PhysicalFileSystem(), registry);

        dispatcher.LoadGlobalConfig(workspace);
        dispatcher.LoadWorkflowConfig(workflow);
        Assert.Equal((2, 1), (dispatcher.GlobalTriggers.Count, dispatcher.WorkflowTriggers.Count));   // two invalid dom-mutation triggers skipped
        // "**" crosses path segments, so /items/7/detail matches the dom-mutation pattern.
        Assert.Single(dispatcher.GetDomMutationTriggers("http://127.0.0.1:1/items/7/detail"));
        Assert.Empty(dispatcher.GetDomMutationTriggers("http://127.0.0.1:1/other"));

        dispatcher.HandleNavigationCompleted("http://127.0.0.1:1/items/7/detail", "tab-1");   // * stays inside one segment
        dispatcher.HandleNavigationCompleted("http://127.0.0.1:1/items/7", "tab-1");
        dispatcher.HandleTabCreated("tab-1");
        // Trigger scripts run as background tasks, so the test polls until both records exist.
        await WaitUntil(() => store.GetByKey("hits", "page") is not null && store.GetByKey("hits", "tab") is not null);
        Assert.Single(tasks.GetTasks(), t => t.TriggerEvent == "url-match" && t.TriggerPattern == "http://127.0.0.1:1/items/*");

        // Unloading the workflow clears its triggers; UnloadAll then clears the global ones too.
        dispatcher.UnloadWorkflow();
        Assert.Empty(dispatcher.WorkflowTriggers);
        dispatcher.UnloadAll();
        Assert.Equal(0, dispatcher.TriggerCount);
    }

    [Fact]
    public async Task EventBus_DeliversByTypeIsolatesFailingObserversAndCoalescesBursts()
    {
        // Not in a using, because the test disposes it explicitly to check publishing afterwards.
        var bus = new OperationalEventBus();
        var opened = new List<WorkspaceOpenedEvent>();
        var all = new List<IOperationalEvent>();
        using var typed = bus.Observe<WorkspaceOpenedEvent>().Subscribe(opened.Add);
        // This observer throws on every event; the others must still receive all six.
        using var failing = bus.ObserveAll().Subscribe(_ => throw new InvalidOperationException("observer bug"));
        using var any = bus.ObserveAll().Subscribe(all.Add);
        var bursts = new List<IOperationalEvent>();
        // Coalescing over a 100 ms window turns the six quick events into one or two outputs,
        // depending on where the window falls.
        using var coalesced = bus.ObserveAll().CoalesceOperationalEvents(TimeSpan.FromMilliseconds(100)).Subscribe(bursts.Add);

        bus.Publish(new WorkspaceOpenedEvent(DateTimeOffset.UtcNow, "ws", "/tmp/ws"));
        for (var i = 0; i < 5; i++) bus.Publish(new WorkspaceClosedEvent(DateTimeOffset.UtcNow));
        // Waiting well past the window lets the coalesced output flush.
        await Task.Delay(400);

        Assert.Equal("ws", Assert.Single(opened).WorkspaceName);
        Assert.Equal(6, all.Count);
        Assert.InRange(bursts.Count, 1, 2);

        bus.Dispose();
        // Publishing after Dispose reaches no observer.
        bus.Publish(new WorkspaceClosedEvent(DateTimeOffset.UtcNow));   // ignored once disposed
        Assert.Equal(6, all.Count);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a timeout
    /// fails with a clear result.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>The script context a host gives trigger scripts: here only the workspace store.</summary>
    private sealed class StoreContextFactory(IScriptStoreRepository store) : IScriptContextFactory
    {
        /// <summary>
        /// Each Create returns a new context holding only the store.
        /// </summary>
        public ScriptContext Create() => new() { Store = store };
    }
}
