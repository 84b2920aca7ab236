/*
 * Runs the queue worker service over a real workspace in a temporary folder: a queues.json with
 * four pools and one strategy, plus two workflows, one of them disabled. OpenWorkspace must run
 * first in each test. It creates the structure and scripts, tells the workspace service manager
 * about the workspace so its store and queue exist, then hands the workspace to the worker service
 * and loads the global config. Scripts reach the store and queue through WorkspaceContextFactory.
 * The tests cover starting, pausing, resuming and stopping pools; single runs on empty queues,
 * with failures, with missing scripts and with envelope checks; workflow discovery; and the
 * dashboard and telemetry built on the same services.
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
/// Queue worker pools and the runtime controllers that load them, built the way
/// TalletixRuntimeServiceRegistration builds them, on browserless pools.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class WorkerPoolTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-workers-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;
    private readonly SettingsDatabase _settingsDb;
    /// <summary>
    /// One event bus and one strategy registry are shared by the manager, its factory, the task
    /// manager and the workers.
    /// </summary>
    private readonly OperationalEventBus _events = new();
    private readonly StrategyRegistry _strategies = new();
    private readonly ConsoleLogger _log;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ScriptTaskManager _tasks;
    private readonly QueueWorkerService _workers;

    public WorkerPoolTests()
    {
        Directory.CreateDirectory(_dir);
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        _settingsDb = new SettingsDatabase(Path.Combine(_dir, "settings.db"));
        _log = ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());
        _workspaceServices = new WorkspaceServiceManager(
            new WorkspaceToolRegistry(_log, new PhysicalFileSystem()),
            new WorkspaceServiceFactory(_strategies, _events),
            _strategies,
            _log,
            _events);
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        _tasks = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), _events, registry.DetectLanguage);
        // Scripts run by the workers get the manager's store, queue and workflow ledger through
        // this factory.
        _workers = new QueueWorkerService(_tasks, new WorkspaceContextFactory(_workspaceServices), _log, _strategies, new InlineDispatcher(), _events, registry);
    }

    public void Dispose()
    {
        // Pools are unloaded before the manager and databases are disposed, so workers stop before
        // their stores close.
        _workers.UnloadAll();
        _workspaceServices.Dispose();
        (_historyDb as IDisposable)?.Dispose();
        (_settingsDb as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A workspace with a browserless "jobs" pool (a store write per item) and a failing "broken" pool.</summary>
    private Workspace OpenWorkspace()
    {
        var workspace = new Workspace(Path.Combine(_dir, "ws"), new PhysicalFileSystem());
        workspace.EnsureStructure();
        // Each run stores a record under a random key, so store.Count("runs") equals the number of
        // runs.
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "work.js"), "g.store.put('runs', String(Math.random()), {});");
        File.WriteAllText(Path.Combine(workspace.ScriptsPath, "fail.js"), "throw new Error('boom');");
        // jobs runs two workers, broken always throws, strict demands a workflow envelope, and
        // ghost names a script that is never written; the strategy largest points at work.js.
        File.WriteAllText(workspace.GetAbsolutePath("queues.json"), """
            {"pools": [
               {"queue": "jobs", "script": "scripts/work.js", "concurrency": 2, "throttle": 6000, "requiresBrowser": false},
               {"queue": "broken", "script": "scripts/fail.js", "requiresBrowser": false},
               {"queue": "strict", "script": "scripts/work.js", "requiresBrowser": false, "requiresWorkflowEnvelope": true},
               {"queue": "ghost", "script": "scripts/missing.js"}
             ],
             "strategies": {"largest": "scripts/work.js"}}
            """);
        // orders is enabled, while archive gets the disabled marker file; each folder declares a
        // pool named after it with the suffix -step.
        foreach (var (name, disabled) in new[] { ("orders", false), ("archive", true) })
        {
            var folder = Path.Combine(workspace.WorkflowsPath, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "step.js"), "g.store.put('steps', 'x', {});");
            // In a $$ raw string, doubled braces interpolate and single braces stay as literal
            // JSON.
            File.WriteAllText(Path.Combine(folder, "queues.json"), $$"""{"pools": [{"queue": "{{name}}-step", "script": "step.js", "requiresBrowser": false}]}""");
            if (disabled) File.WriteAllText(Path.Combine(folder, Workspace.DisabledMarkerFileName), "");
        }
        // The manager must know the workspace first, so that Queue and Store exist before the
        // worker service loads the pools.
        _workspaceServices.OnWorkspaceChanged(workspace);
        _workers.SetWorkspace(workspace);
        _workers.LoadGlobalConfig(workspace);
        return workspace;
    }

    private static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        // Polls every 50 ms up to timeoutMs (10 s by default), then asserts once more, so a
        // timeout fails on the condition's final state.
        for (var waited = 0; waited < timeoutMs && !condition(); waited += 50) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task WorkerPools_LoadStartPauseResumeAndStop()
    {
        OpenWorkspace();
        // Pool order follows the file, and ghost is missing because its script does not exist.
        Assert.Equal(["jobs", "broken", "strict"], _workers.GlobalDefinitions.Select(d => d.Queue));   // the pool without its script is skipped
        Assert.Contains("largest", _strategies.Names);
        var queue = _workspaceServices.Queue!;
        var store = _workspaceServices.Store!;
        for (var i = 0; i < 3; i++) queue.Enqueue("jobs", $$"""{"n":{{i}}}""");

        _workers.StartPool("jobs");
        Assert.True(_workers.IsRunning);
        // Starting a pool that is already running throws.
        Assert.Throws<InvalidOperationException>(() => _workers.StartPool("jobs"));
        // GetStatus has one entry per running pool; Processed reaches 3 once all three items are
        // done.
        await WaitUntil(() => _workers.GetStatus().Single().Processed == 3);
        Assert.Equal(3, store.Count("runs"));
        var status = _workers.GetStatus(includeQueueCounts: true).Single();
        // Two active workers match concurrency 2; with includeQueueCounts the remaining count is 0
        // and marked as known.
        Assert.Equal((2, 0, true, "idle"), (status.ActiveWorkers, status.Remaining, status.RemainingKnown, status.State));

        _workers.Pause();
        queue.Enqueue("jobs", """{"n":9}""");
        // After 700 ms with the pool paused, the new item must still be waiting.
        await Task.Delay(700);
        Assert.Equal(1, queue.Count("jobs"));
        Assert.Equal("paused", _workers.GetStatus().Single().State);
        _workers.Resume();
        // Resume processes that item, which makes four runs in total.
        await WaitUntil(() => queue.Count("jobs") == 0 && store.Count("runs") == 4);

        _workers.Stop("jobs");
        // Stopping the only pool turns IsRunning false and leaves the status list empty.
        await WaitUntil(() => !_workers.IsRunning);
        Assert.Empty(_workers.GetStatus());
    }

    [Fact]
    public async Task RunOne_ProcessesOneItemAndReportsEmptyQueuesAndFailures()
    {
        OpenWorkspace();
        var queue = _workspaceServices.Queue!;
        // An empty queue reports Empty rather than throwing.
        Assert.True(_workers.RunOneDetailed("jobs").Empty);

        queue.Enqueue("jobs", "{}");
        queue.Enqueue("jobs", "{}");
        // One item is checked out and run as a task; the other stays pending.
        var started = _workers.RunOneDetailed("jobs");
        Assert.True(started.Started);
        await WaitUntil(() => _tasks.GetTask(started.TaskId!)!.IsFinished);
        Assert.Equal(ScriptTaskStatus.Completed, _tasks.GetTask(started.TaskId!)!.Status);
        Assert.Equal(1, queue.Count("jobs"));

        queue.Enqueue("broken", "{}");
        var failing = _workers.RunOneDetailed("broken");
        await WaitUntil(() => _tasks.GetTask(failing.TaskId!)!.IsFinished);
        var retried = Assert.Single(queue.List("broken", 0, 10));   // aborted back to pending for a retry
        // Attempts counts the failed run, and LastError holds the message the script threw.
        Assert.Equal(1, retried.Attempts);
        Assert.Contains("boom", retried.LastError);

        // An unknown queue throws, unlike a known queue that is empty.
        Assert.Throws<InvalidOperationException>(() => _workers.RunOneDetailed("unknown"));
    }

    [Fact]
    public void RunOne_LeavesTheItemPendingWhenTheScriptIsGone()
    {
        var workspace = OpenWorkspace();
        var queue = _workspaceServices.Queue!;
        queue.Enqueue("jobs", "{}");
        // The script is deleted after loading: the run throws FileNotFoundException and the item
        // stays pending.
        File.Delete(Path.Combine(workspace.ScriptsPath, "work.js"));

        Assert.Throws<FileNotFoundException>(() => _workers.RunOneDetailed("jobs"));
        Assert.Equal(1, queue.Count("jobs"));
    }

    [Fact]
    public void RunOne_RejectsItemsWithoutTheRequiredWorkflowEnvelope()
    {
        OpenWorkspace();
        var queue = _workspaceServices.Queue!;
        // A plain object lacks the workflow envelope that the strict pool requires.
        queue.Enqueue("strict", """{"plain":true}""");

        var result = _workers.RunOneDetailed("strict");

        Assert.False(result.Started);
        Assert.Contains("workflow envelope", result.Message);
        // The rejected item goes to dead letter instead of being run.
        Assert.Equal(1, queue.CountByState("strict")["DeadLetter"]);
    }

    [Fact]
    public void WorkerDefinitions_AreFoundInEnabledWorkflowsOnly()
    {
        var workspace = OpenWorkspace();
        var changes = 0;
        // Counts DefinitionsChanged events raised after OpenWorkspace has returned.
        _workers.DefinitionsChanged += () => changes++;

        // Only enabled workflows are searched, so the pool of archive, which has the disabled
        // marker, is never found; exactly one DefinitionsChanged is expected by then.
        Assert.NotNull(_workers.GetDefinition("orders-step"));
        Assert.Null(_workers.GetDefinition("archive-step"));
        Assert.Equal(1, changes);
        // BasePath is the workflow's folder, which is where its step.js lives.
        Assert.Equal(Path.Combine(workspace.WorkflowsPath, "orders"), _workers.WorkflowDefinitions.Single().BasePath);
    }

    [Fact]
    public async Task DashboardAndTelemetry_ReportQueuesPoolsNotificationsAndEvents()
    {
        OpenWorkspace();
        var queue = _workspaceServices.Queue!;
        queue.Enqueue("jobs", "{}");
        queue.Enqueue("jobs", "{}");
        var notifications = new NotificationService(_events);
        notifications.Add(Talletix.Models.NotificationType.System, "Heads up", "Something happened");
        // The dashboard reads the same manager, workers, tasks, notifications and bus that the
        // tests drive.
        using var dashboard = new OperationalDashboardSnapshotService(
            _workspaceServices, _workers, _tasks, notifications, _events,
            appSettingsRepository: new AppSettingsRepository(_settingsDb),
            launchOptions: TalletixLaunchOptions.Disabled);
        var telemetry = new OperationalTelemetryService(
            dashboard, _workspaceServices, new TalletixHostInfoProvider(TalletixHostMode.Desktop), new AppSettingsRepository(_settingsDb), TalletixLaunchOptions.Disabled);

        var snapshot = dashboard.GetSnapshot(forceReload: true);
        Assert.Equal("ws", snapshot.WorkspaceName);
        Assert.Equal(1, snapshot.UnreadNotificationCount);
        Assert.Equal(2, snapshot.Queues.Single(q => q.Name == "jobs").PendingCount);
        // jobs is loaded but never started, so its pool reports stopped.
        Assert.Equal("stopped", snapshot.WorkerPools.Single(p => p.Queue == "jobs").Status);

        var invalidated = new TaskCompletionSource<OperationalDashboardInvalidation>();
        // MarkAllRead must push an invalidation through the observable; the wait fails after five
        // seconds.
        using var subscription = dashboard.ObserveInvalidations().Subscribe(i => invalidated.TrySetResult(i));
        notifications.MarkAllRead();
        await invalidated.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // The text uses the Prometheus exposition format: a # TYPE line per metric, then labelled
        // series.
        var metrics = telemetry.GetPrometheusMetricsText();
        Assert.Contains("# TYPE talletix_queue_pending gauge", metrics);
        // The pattern allows other labels around queue="jobs" and requires the value 2.
        Assert.Matches(@"talletix_queue_pending\{[^}]*queue=""jobs""[^}]*\} 2", metrics);
        Assert.Matches(@"talletix_notifications_unread\{[^}]*\} 0", metrics);
        // A failed worker item maps to type worker.item.failed, category worker and severity
        // error.
        var failed = telemetry.CreateOperationalEventEnvelope(new WorkerItemFailedEvent(DateTimeOffset.UtcNow, "jobs", "c1", "t1", 0, ScriptTaskStatus.Failed, "boom"));
        Assert.Equal(("worker.item.failed", "worker", "error"), (failed.EventType, failed.Category, failed.Severity));
    }

    [Fact]
    public void Telemetry_WritesOneTypeLinePerMetricAcrossQueues()
    {
        OpenWorkspace();
        _workspaceServices.Queue!.Enqueue("jobs", "{}");
        _workspaceServices.Queue!.Enqueue("broken", "{}");
        using var dashboard = new OperationalDashboardSnapshotService(
            _workspaceServices, _workers, _tasks, new NotificationService(_events), _events,
            appSettingsRepository: new AppSettingsRepository(_settingsDb),
            launchOptions: TalletixLaunchOptions.Disabled);
        var telemetry = new OperationalTelemetryService(
            dashboard, _workspaceServices, new TalletixHostInfoProvider(TalletixHostMode.Desktop), new AppSettingsRepository(_settingsDb), TalletixLaunchOptions.Disabled);

        var metrics = telemetry.GetPrometheusMetricsText();

        // Two queues with items still yield a single TYPE line for talletix_queue_pending, with
        // one series per queue.
        Assert.Single(metrics.Split('\n'), line => line.TrimEnd() == "# TYPE talletix_queue_pending gauge");
        Assert.Matches(@"talletix_queue_pending\{[^}]*queue=""broken""[^}]*\} 1", metrics);
    }

    /// <summary>The script context a host hands scripts: the open workspace's repositories.</summary>
    internal sealed class WorkspaceContextFactory(WorkspaceServiceManager services) : IScriptContextFactory
    {
        /// <summary>
        /// The repositories are read at each call, so a new context follows the workspace that is
        /// open at that moment.
        /// </summary>
        public ScriptContext Create() => new()
        {
            Store = services.Store,
            Queue = services.Queue,
            WorkflowLedger = services.WorkflowLedger
        };
    }
}
