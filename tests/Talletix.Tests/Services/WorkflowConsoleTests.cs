/*
 * Exercises the workflow map, process projection, queue/ledger consistency report, recovery
 * actions and operations console against a real workspace in a temporary folder. The constructor
 * wires one history database, event bus, strategy registry, logger, workspace service manager,
 * script task manager and queue worker service, sharing the registry and bus between them. Each
 * test calls OpenWorkspace, which writes an "orders" workflow, its queues.json, an operations
 * manifest and a map manifest, then hands the workspace to the service manager before the workers.
 * SeedDrift builds on that to plant one queue/ledger mismatch of each kind for the consistency and
 * recovery tests. Dispose unloads the workers, disposes the services and clears SQLite pools
 * before deleting the folder.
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
/// The workflow map, process projection, queue/ledger consistency, recovery actions and the
/// operations console over one workspace, with the services built the way
/// TalletixRuntimeServiceRegistration builds them.
/// </summary>
[Collection("WorkspaceStores")]
public sealed class WorkflowConsoleTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, named with a GUID in "N" format (32 hex digits, no
    /// dashes), so runs never share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-console-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteDatabase _historyDb;
    private readonly OperationalEventBus _events = new();
    private readonly StrategyRegistry _strategies = new();
    private readonly ConsoleLogger _log;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly ScriptTaskManager _tasks;
    private readonly QueueWorkerService _workers;

    public WorkflowConsoleTests()
    {
        Directory.CreateDirectory(_dir);
        // The history database sits in the test folder beside the workspace and backs the task log
        // repository the logger writes to.
        _historyDb = new SqliteDatabase(Path.Combine(_dir, "history.sqlite"));
        // The logger is built lazily over an empty service provider, so it has no other registered
        // services to resolve.
        _log = ConsoleLogger.CreateLazy(new TaskLogRepository(_historyDb), new ServiceCollection().BuildServiceProvider());
        // The factory and the manager get the same strategy registry and event bus, so strategies
        // registered once are seen by both.
        _workspaceServices = new WorkspaceServiceManager(
            new WorkspaceToolRegistry(_log, new PhysicalFileSystem()),
            new WorkspaceServiceFactory(_strategies, _events),
            _strategies,
            _log,
            _events);
        var registry = ScriptLanguageEngineRegistry.CreateDefault();
        // Engines come from the default language registry, which also picks a script's language;
        // task events go to the shared bus.
        _tasks = new ScriptTaskManager(new ScriptRuntimeEngineFactory(registry.Create), _events, registry.DetectLanguage);
        // The worker service reaches the workspace through the same service manager; the pools it
        // loads from queues.json are the workers the map and recovery plan report.
        _workers = new QueueWorkerService(_tasks, new WorkerPoolTests.WorkspaceContextFactory(_workspaceServices), _log, _strategies, new InlineDispatcher(), _events, registry);
    }

    public void Dispose()
    {
        // Workers go first because their script contexts are built over the workspace services
        // disposed next.
        _workers.UnloadAll();
        _workspaceServices.Dispose();
        (_historyDb as IDisposable)?.Dispose();
        // Pooled SQLite connections keep database files open; clearing them lets the recursive
        // delete succeed, and an IOException there is ignored so cleanup cannot fail a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// A "shop" system whose "orders" pipeline runs the "orders" workflow through the "orders_*"
    /// queues and links one real and one missing operation.
    /// </summary>
    private Workspace OpenWorkspace()
    {
        // EnsureStructure creates the standard folders, such as WorkflowsPath, under the "ws"
        // subfolder.
        var workspace = new Workspace(Path.Combine(_dir, "ws"), new PhysicalFileSystem());
        workspace.EnsureStructure();
        var orders = Path.Combine(workspace.WorkflowsPath, "orders");
        Directory.CreateDirectory(orders);
        // The entry script writes one record to the "starts" store, which the operations test
        // counts to prove the operation really ran.
        File.WriteAllText(Path.Combine(orders, "start.js"), "g.store.put('starts', 'x', {});");
        File.WriteAllText(Path.Combine(orders, "step.js"), "g.store.put('steps', 'x', {});");
        // One non-browser pool on "orders_fetch" running step.js; it stays idle, so the recovery
        // plan can offer to start it.
        File.WriteAllText(Path.Combine(orders, "queues.json"), """{"pools": [{"queue": "orders_fetch", "script": "step.js", "requiresBrowser": false}]}""");
        // "orders-start" is the only operation on disk, so the map's "orders-gone" reference has
        // nothing to resolve to.
        File.WriteAllText(workspace.GetAbsolutePath(WorkflowOperationsManifestRepository.RelativePath), """
            {"operations": [{"id": "orders-start", "title": "Start orders", "workflow": "orders", "entryScript": "start.js",
                             "ledgerRequired": true, "expectedQueues": ["orders_fetch"], "expectedWorkerPools": ["orders_fetch"]}]}
            """);
        // The pipeline mixes a pattern ("orders_*") with a literal queue ("returns") that does not
        // exist yet, and the module group "core" matches workflow names by "ord*".
        File.WriteAllText(workspace.GetAbsolutePath(WorkflowMapManifestRepository.RelativePath), """
            {"version": 1, "systems": [{"id": "shop", "title": "Shop",
              "pipelines": [{"id": "orders", "title": "Orders", "workflow": "orders", "ledgerWorkflow": "orders",
                             "operations": ["orders-start", "orders-gone"], "stages": ["fetch"],
                             "queues": ["orders_*", "returns"], "workers": ["orders_*"], "modules": ["core"]}],
              "moduleGroups": [{"id": "core", "title": "Core", "workflowPatterns": ["ord*"]}]}]}
            """);
        // Order matters: the manager opens the queue and ledger first, then the workers get the
        // workspace, and only then does the orders config register its pool.
        _workspaceServices.OnWorkspaceChanged(workspace);
        _workers.SetWorkspace(workspace);
        _workers.LoadWorkflowConfig(orders, workspace);
        return workspace;
    }

    [Fact]
    public void WorkflowMap_ProjectsQueuesWorkersLedgerAndTheProcessView()
    {
        OpenWorkspace();
        var queue = _workspaceServices.Queue!;
        // Two rows, so the map must report a pending count of 2 for orders_fetch.
        queue.Enqueue("orders_fetch", "{}");
        queue.Enqueue("orders_fetch", "{}");
        var run = _workspaceServices.WorkflowLedger!.StartRun("orders");
        var map = new WorkflowMapService(_workspaceServices, _workers);

        var state = map.GetState();

        var pipeline = Assert.Single(Assert.Single(state.Systems).Pipelines);
        Assert.True(pipeline.WorkflowExists);
        // Operations keep manifest order: "orders-start" resolves, "orders-gone" does not and is
        // also raised as an issue under its id.
        Assert.Equal([true, false], pipeline.Operations.Select(operation => operation.Exists));
        Assert.Contains(state.Issues, issue => issue.OperationId == "orders-gone");
        // "orders_*" expands to the existing orders_fetch queue with its two rows; "returns" is
        // still listed, as missing with zero pending.
        Assert.Equal([("orders_fetch", true, 2), ("returns", false, 0)], pipeline.Queues.Select(q => (q.Name, q.Exists, q.PendingCount)));
        Assert.Equal(["orders"], Assert.Single(pipeline.ModuleGroups).MatchedWorkflowNames);
        // The one run started above is both the latest and the total of one.
        Assert.Equal((run.Id, 1), (pipeline.LedgerSummary.LatestRunId, pipeline.LedgerSummary.TotalRuns));
        Assert.Equal("shop", state.OperationContexts["orders-start"].SystemId);

        // The projection reads everything from the map: node ids are prefixed by kind ("pipeline:"
        // plus system/pipeline, "queue:" plus name), and its run id is the pipeline's latest run.
        var projection = new ProcessProjectionService(map).GetProjection();
        Assert.Contains("pipeline:shop/orders", projection.Nodes.Select(node => node.Id));
        Assert.Contains("queue:orders_fetch", projection.Nodes.Select(node => node.Id));
        Assert.Equal(run.Id, projection.RunId);
    }

    [Fact]
    public void WorkflowMap_WithoutWorkspaceOrManifestExplainsWhy()
    {
        var map = new WorkflowMapService(_workspaceServices, _workers);
        // Before any workspace opens, the map is closed and its empty-state text says why.
        Assert.Equal((false, "No workspace is open."), (map.GetState().WorkspaceOpen, map.GetState().EmptyStateText));

        var workspace = OpenWorkspace();
        // Removing the map manifest after opening leaves the workspace open but the map empty, so
        // the projection has no nodes.
        File.Delete(workspace.GetAbsolutePath(WorkflowMapManifestRepository.RelativePath));
        var state = map.GetState();
        Assert.Equal((true, false, "No Workflow Map manifest found in this workspace."), (state.WorkspaceOpen, state.ManifestExists, state.EmptyStateText));
        Assert.Empty(new ProcessProjectionService(map).GetProjection().Nodes);
    }

    /// <summary>
    /// A run of "orders" with one item of each drift: running while its row is pending, running under
    /// an expired lease, waiting without a row; plus a malformed and an orphaned queue row.
    /// </summary>
    private (WorkflowRun Run, string Backed, string Expired, string Missing) SeedDrift()
    {
        OpenWorkspace();
        // The recovery plan reports this active workflow, so it must be set before seeding.
        _workspaceServices.SetActiveWorkflow("orders");
        var ledger = _workspaceServices.WorkflowLedger!;
        var queue = _workspaceServices.Queue!;
        var run = ledger.StartRun("orders");
        // Local helper that upserts a pending "fetch" item into this run, with optional metadata
        // JSON.
        WorkflowItem Item(string key, string? metadata = null) => ledger.UpsertItem(new WorkflowItemUpsert
        {
            WorkflowName = "orders", ItemKey = key, RunId = run.Id, Stage = "fetch", State = "pending", MetadataJson = metadata
        });
        var backed = Item("backed");
        // The row's "workflow" block carries the item id, name, key and run id; that link is what
        // makes the row "backing" the item. The $$$ raw string needs {{{ }}} for interpolation, so
        // single braces stay literal JSON.
        queue.Enqueue("orders_fetch", $$$"""{"payload": {}, "workflow": {"itemId": "{{{backed.Id}}}", "workflowName": "orders", "itemKey": "backed", "runId": "{{{run.Id}}}"}}""");
        // Claiming makes the item running while its row is still pending in the queue.
        ledger.ClaimItem(backed.Id, new WorkflowClaimOptions { LeaseOwner = "queue:lost" });
        var expired = Item("expired");
        // The claim is timed an hour back, so its lease has already expired; no row is enqueued
        // for it.
        ledger.ClaimItem(expired.Id, new WorkflowClaimOptions { LeaseOwner = "worker:gone", NowUtc = DateTime.UtcNow.AddHours(-1) });
        // A pending item with no row is missing queue work; its metadata names the queue and
        // carries "sku": 7 for the recreated row.
        var missing = Item("missing", """{"queueName": "orders_fetch", "sku": 7}""");
        // A row whose workflow block lacks an itemId is malformed.
        queue.Enqueue("orders_fetch", """{"payload": {}, "workflow": {"workflowName": "orders"}}""");
        // A row naming an item id the ledger does not have is orphaned.
        queue.Enqueue("orders_fetch", """{"payload": {}, "workflow": {"itemId": "no-such-item"}}""");
        return (run, backed.Id, expired.Id, missing.Id);
    }

    [Fact]
    public void QueueLedgerConsistency_FindsEachDriftAndRecommendsItsRepair()
    {
        var (run, _, _, _) = SeedDrift();
        var consistency = new QueueLedgerConsistencyService(_workspaceServices);

        // The request narrows the report to this run and this one queue.
        var report = consistency.GetReport(new QueueLedgerConsistencyRequest { WorkflowName = "orders", RunId = run.Id, QueueNames = ["orders_fetch"] });

        // Bucket order is fixed, one drift per bucket; the three rows scanned are backed,
        // malformed and orphaned, the three items backed, expired and missing.
        Assert.Equal(
            [QueueLedgerConsistencyService.RunningBackedByPendingQueue, QueueLedgerConsistencyService.ExpiredRunningItem, QueueLedgerConsistencyService.MissingQueueWork,
             QueueLedgerConsistencyService.MalformedQueueItem, QueueLedgerConsistencyService.OrphanedQueueItem],
            report.Buckets.Select(bucket => bucket.Kind));
        Assert.All(report.Buckets, bucket => Assert.Equal(1, bucket.Count));
        Assert.Equal((3, 3), (report.QueueRowsScanned, report.LedgerItemsScanned));
        Assert.Equal(4, report.RecommendedActions.Count);
        // With no run or queue filter all five drifts still exist, but SampleLimit 1 caps the
        // issue list at one.
        Assert.Single(consistency.GetReport(new QueueLedgerConsistencyRequest { WorkflowName = "orders", SampleLimit = 1 }).Issues);
    }

    [Fact]
    public void WorkflowRecovery_PreviewsAndExecutesTheConsistencyRepairs()
    {
        var (_, backed, expired, missing) = SeedDrift();
        var recovery = new WorkflowRecoveryActionService(_workspaceServices, _workers, new QueueLedgerConsistencyService(_workspaceServices));
        var ledger = _workspaceServices.WorkflowLedger!;

        // Action ids in the plan are the handles Preview and Execute take.
        var plan = recovery.GetPlan();
        Assert.Equal("orders", plan.ActiveWorkflowName);
        var release = plan.Actions.Single(action => action.Kind == "release-running-backed-by-pending-queue");
        var inspect = plan.Actions.Single(action => action.Kind == "inspect-malformed-queue-items");
        // The malformed-row action only inspects: it is disabled and its preview cannot execute.
        Assert.False(inspect.Enabled);
        Assert.False(recovery.Preview(new WorkflowRecoveryPreviewRequest(inspect.ActionId)).CanExecute);
        // Starting the idle pool changes no items: nothing is skipped and nothing is cut short.
        var pool = recovery.Preview(new WorkflowRecoveryPreviewRequest(plan.Actions.Single(action => action.Kind == "start-worker-pool").ActionId));
        Assert.Equal((true, 1, 0, 0), (pool.CanExecute, pool.AffectedCount, pool.SkippedCount, pool.FailedEligibilityCount));
        Assert.Empty(pool.Warnings);

        var preview = recovery.Preview(new WorkflowRecoveryPreviewRequest(release.ActionId));
        Assert.True(preview.CanExecute);
        Assert.Equal(backed, Assert.Single(preview.Items).LedgerItemId);
        // Execute takes the preview hash and an explicit confirmation; the released item goes back
        // to pending.
        var result = recovery.Execute(new WorkflowRecoveryExecuteRequest(release.ActionId, preview.PreviewHash, Confirm: true));
        Assert.True(result.Success);
        Assert.Equal("pending", ledger.GetItemById(backed).State);
        // The repaired drift is gone, so the action (and its old preview) no longer exists.
        var stale = Assert.Throws<WorkflowRecoveryException>(() => recovery.Execute(new WorkflowRecoveryExecuteRequest(release.ActionId, preview.PreviewHash)));
        Assert.Equal(WorkflowRecoveryErrorKind.InvalidRequest, stale.Kind);

        var releaseExpired = recovery.GetPlan().Actions.Single(action => action.Kind == "release-expired-running-items");
        // This action runs without a preview hash.
        Assert.True(recovery.Execute(new WorkflowRecoveryExecuteRequest(releaseExpired.ActionId)).Success);
        Assert.Equal("pending", ledger.GetItemById(expired).State);

        // Released items now lack queue rows too: recreating puts linked rows back, carrying the metadata.
        // With two queues, only an item whose metadata names its queue can be recreated.
        _workspaceServices.Queue!.Enqueue("returns", "{}");
        var recreate = recovery.GetPlan().Actions.Single(action => action.Kind == "recreate-missing-queue-work");
        var recreatePreview = recovery.Preview(new WorkflowRecoveryPreviewRequest(recreate.ActionId));
        Assert.Contains(recreatePreview.Items, item => item.LedgerItemId == missing && item.Status == "eligible");
        Assert.Contains(recreatePreview.Items, item => item.LedgerItemId == expired && item.Status == "blocked");   // its queue is unknown
        recovery.Execute(new WorkflowRecoveryExecuteRequest(recreate.ActionId, recreatePreview.PreviewHash));
        // Reads up to ten rows from offset 0; the recreated row links the item id and serializes
        // the metadata compactly, hence "\"sku\":7" with no space.
        var rows = _workspaceServices.Queue!.List("orders_fetch", 0, 10).Select(row => row.JsonData).ToList();
        Assert.Contains(rows, row => QueueLedgerConsistencyHelper.ExtractWorkflowItemId(row) == missing && row.Contains("\"sku\":7"));
    }

    /// <summary>
    /// Each call builds a fresh operations service whose map service sees the same workspace
    /// services and workers.
    /// </summary>
    private WorkflowOperationsService CreateOperations() => new(
        _workspaceServices, _workers, _tasks, new WorkerPoolTests.WorkspaceContextFactory(_workspaceServices),
        workflowMapService: new WorkflowMapService(_workspaceServices, _workers));

    [Fact]
    public async Task OperationsConsole_ShowsTheActiveWorkflowAndStartsAnOperation()
    {
        OpenWorkspace();
        var operations = CreateOperations();
        var ledger = _workspaceServices.WorkflowLedger!;
        var run = ledger.StartRun("orders");
        // A retry_ready item is what makes the operation need attention and produces the
        // retry-ready action and control-room hint.
        ledger.UpsertItem(new WorkflowItemUpsert { WorkflowName = "orders", ItemKey = "a", RunId = run.Id, Stage = "fetch", State = "retry_ready" });
        _workspaceServices.Queue!.Enqueue("orders_fetch", "{}");

        // Without the operation's workflow active, its start is blocked by preflight.
        var blocked = operations.StartOperation("orders-start");
        Assert.False(blocked.Started);
        Assert.Contains("active workflow must be 'orders'", blocked.Message);

        _workspaceServices.SetActiveWorkflow("orders");
        var state = operations.GetState();
        var operation = Assert.Single(state.Operations);
        Assert.True(operation.CanStart);
        Assert.Equal(WorkflowOperationStatus.NeedsAttention, operation.Status);   // the retry-ready item
        Assert.Equal(("orders_fetch", 1), (operation.QueueStates.Single().Name, operation.QueueStates.Single().PendingCount));
        Assert.Equal("shop", operation.MapContext.SystemId);
        Assert.Equal(1, operation.MapContext.MatchedModuleCount);
        Assert.Equal((run.Id, 1), (operation.LedgerState.LatestRunId, operation.LedgerState.RetryReadyCount));
        Assert.Equal(["fetch"], operation.PhaseStates.Select(phase => phase.Id));
        Assert.Contains(operation.ActionStates, action => action.Kind == "retry-ready" && action.TargetStage == "fetch");
        var room = state.ControlRoom;
        // The control room sums pending rows across queues: the single row enqueued above.
        Assert.Equal(("orders", "orders-start", run.Id, 1), (room.ActiveWorkflowName, room.ActiveOperationId, room.LatestRunId, room.PendingQueueItems));
        Assert.Contains(room.Hints, hint => hint.Title == "Retry-ready ledger items");

        // Starting runs the entry script as a background task; the loop polls every 50 ms for up
        // to ten seconds until it finishes.
        var started = operations.StartOperation("orders-start");
        Assert.True(started.Started, started.Message);
        for (var waited = 0; waited < 10000 && !_tasks.GetTask(started.TaskId!)!.IsFinished; waited += 50) await Task.Delay(50);
        Assert.Equal(ScriptTaskStatus.Completed, _tasks.GetTask(started.TaskId!)!.Status);
        // start.js wrote its one record, proving the entry script ran in this workspace.
        Assert.Equal(1, _workspaceServices.Store!.Count("starts"));
        // An unknown operation id reports not started rather than throwing.
        Assert.False(operations.StartOperation("no-such-operation").Started);
    }

    [Fact]
    public void OperationsConsole_RequeuesAModulesRetryReadyItemsThroughRecovery()
    {
        OpenWorkspace();
        _workspaceServices.SetActiveWorkflow("orders");
        var ledger = _workspaceServices.WorkflowLedger!;
        var run = ledger.StartRun("orders");
        // The metadata gives both the target queue and the payload the requeued row carries.
        var item = ledger.UpsertItem(new WorkflowItemUpsert { WorkflowName = "orders", ItemKey = "a", RunId = run.Id, Stage = "fetch", State = "retry_ready",
            MetadataJson = """{"queueName": "orders_fetch", "queuePayload": {"sku": 3}}""" });
        // Passing the operations service lets the plan offer actions per operation and module.
        var recovery = new WorkflowRecoveryActionService(_workspaceServices, _workers, new QueueLedgerConsistencyService(_workspaceServices), CreateOperations());

        // The console looks the action up by operation and module name.
        var module = Assert.Single(CreateOperations().GetState().Operations.Single().ModuleProgressRows);
        var action = recovery.GetPlan().Actions.Single(action => action.Kind == "requeue-ledger-retry-ready" &&
            action.OperationId == "orders-start" && action.SourceModuleId == module.ModuleName);
        // Preview and Execute both pass the action's MaxLimit, and Execute also passes the preview
        // hash.
        var preview = recovery.Preview(new WorkflowRecoveryPreviewRequest(action.ActionId, action.MaxLimit));
        Assert.True(preview.CanExecute, preview.DisabledReason);
        Assert.Equal(item.Id, Assert.Single(preview.Items).LedgerItemId);
        Assert.True(recovery.Execute(new WorkflowRecoveryExecuteRequest(action.ActionId, preview.PreviewHash, action.MaxLimit)).Success);
        // Requeuing leaves exactly one row in orders_fetch, linked to the retry-ready item.
        var row = Assert.Single(_workspaceServices.Queue!.List("orders_fetch", 0, 10));
        Assert.Equal(item.Id, QueueLedgerConsistencyHelper.ExtractWorkflowItemId(row.JsonData));
    }

    [Fact]
    public void OperationsConsole_WithoutWorkspaceOrActiveWorkflow()
    {
        var operations = CreateOperations();
        var none = operations.GetState();
        // With no workspace, the state and its control room both explain why.
        Assert.Equal((false, "No workspace is open.", "No workspace"), (none.WorkspaceOpen, none.EmptyStateText, none.ControlRoom.Status));

        OpenWorkspace();
        var state = operations.GetState();
        Assert.Equal("No active workflow", state.ControlRoom.Status);
        // An open workspace with no active workflow blocks its only operation.
        Assert.Equal(WorkflowOperationStatus.Blocked, Assert.Single(state.Operations).Status);
    }
}
