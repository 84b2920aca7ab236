/*
 * Assembles a dashboard view of the current workspace from queues, worker pools, script tasks, the
 * workflow ledger, notifications and node and endpoint settings. GetSnapshot caches one built
 * snapshot under _lock and reuses it only while the version counter is unchanged, the snapshot is
 * younger than the freshness window, and the workspace path, active workflow and active run still
 * match. Filtered and coalesced bus events, plus workspace and worker-definition events, bump the
 * version, drop the cache and push an invalidation to every subscriber of ObserveInvalidations.
 * The Load* helpers each catch their own failure and append a message to a shared errors list, so
 * a partial snapshot still builds. Dispose unhooks all sources and completes the subscribers.
 */
using Talletix.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Callers read either the cached full snapshot or the uncached per-call queries below; only
/// GetSnapshot consults or fills the cache.
/// </summary>
public sealed class OperationalDashboardSnapshotService : IOperationalDashboardSnapshotService, IDisposable
{
    /// <summary>
    /// Caps the queue items listed on a queue page. The run and failure pages also use it, through
    /// ClampTake, as their upper page size.
    /// </summary>
    private const int MaxQueues = 100;
    /// <summary>
    /// Caps the worker pool summaries returned in a page; the counts and sums on that page still
    /// cover every pool.
    /// </summary>
    private const int MaxWorkerPools = 100;
    /// <summary>
    /// When this setting is blank and a settings repository exists, GetOrCreateNodeId generates an
    /// id and writes it back under this key.
    /// </summary>
    public const string DashboardNodeIdSettingKey = "DashboardNodeId";
    public const string DashboardNodeNameSettingKey = "DashboardNodeName";
    public const string DashboardNodeRoleSettingKey = "DashboardNodeRole";
    /// <summary>
    /// Read only from the settings repository, never from launch options; a blank value becomes
    /// null.
    /// </summary>
    public const string NodeObserverUrlSettingKey = "NodeObserverUrl";
    /// <summary>
    /// Captured once, when the type is first used. It falls back to the time of that first use if
    /// the process start time cannot be read.
    /// </summary>
    private static readonly DateTimeOffset ProcessStartedAt = LoadApplicationStartedAt();

    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IQueueWorkerService _workerService;
    private readonly ScriptTaskManager _taskManager;
    private readonly INotificationStateService _notificationService;
    private readonly IOperationalEventBus _operationalEvents;
    private readonly IAppSettingsRepository? _appSettings;
    private readonly TalletixLaunchOptions _launchOptions;
    /// <summary>
    /// A zero or negative window disables snapshot reuse entirely; see IsSnapshotFresh.
    /// </summary>
    private readonly TimeSpan _snapshotFreshness;
    /// <summary>
    /// Holds the live subscribers of ObserveInvalidations. It is guarded by _invalidationLock and
    /// is only read through a copy when publishing.
    /// </summary>
    private readonly List<IObserver<OperationalDashboardInvalidation>> _invalidationObservers = new();
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// _lock guards _snapshot only. Observer list changes use the separate _invalidationLock, and
    /// publishing never holds _lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _invalidationLock = new();
    /// <summary>
    /// Used as the node id only when no settings repository was supplied. It stays stable for this
    /// instance but differs for every new instance.
    /// </summary>
    private readonly string _fallbackNodeId = NewNodeId();
    /// <summary>
    /// Incremented with Interlocked on each invalidation and read with Interlocked.Read. A cached
    /// snapshot whose stored version differs from this value is never reused.
    /// </summary>
    private long _version;
    private OperationalDashboardSnapshot? _snapshot;
    /// <summary>
    /// Checked without a lock in Invalidate and under _invalidationLock in ObserveInvalidations.
    /// </summary>
    private bool _disposed;

    public OperationalDashboardSnapshotService(
        WorkspaceServiceManager workspaceServices,
        IQueueWorkerService workerService,
        ScriptTaskManager taskManager,
        INotificationStateService notificationService,
        IOperationalEventBus operationalEvents,
        TimeSpan? invalidationDelay = null,
        TimeSpan? snapshotFreshness = null,
        IAppSettingsRepository? appSettingsRepository = null,
        TalletixLaunchOptions? launchOptions = null)
    {
        _workspaceServices = workspaceServices;
        _workerService = workerService;
        _taskManager = taskManager;
        _notificationService = notificationService;
        _operationalEvents = operationalEvents;
        _appSettings = appSettingsRepository;
        // A missing launch options object falls back to TalletixLaunchOptions.Disabled, so the
        // endpoint and identity code never sees null options.
        _launchOptions = launchOptions ?? TalletixLaunchOptions.Disabled;
        // Defaults to two seconds, so repeated GetSnapshot calls within that window can share one
        // build when nothing else changed.
        _snapshotFreshness = snapshotFreshness ?? TimeSpan.FromSeconds(2);

        // Only event types accepted by IsDashboardRelevantEvent pass through. The rest are then
        // coalesced with a delay that defaults to 250 ms.
        var pipeline = _operationalEvents.ObserveAll().Where(IsDashboardRelevantEvent);
        pipeline = pipeline.CoalesceOperationalEvents(invalidationDelay ?? TimeSpan.FromMilliseconds(250));
        // Each value the coalesced pipeline emits triggers exactly one Invalidate. The
        // subscription is kept in _subscriptions so Dispose can end it.
        _subscriptions.Add(pipeline.Subscribe(_ => Invalidate("operational_event")));

        // These three handlers bypass the coalescing, so every raise causes an immediate
        // invalidation.
        _workspaceServices.WorkspaceServicesChanged += OnWorkspaceServicesChanged;
        _workspaceServices.ActiveWorkflowChanged += OnActiveWorkflowChanged;
        _workerService.DefinitionsChanged += OnWorkerDefinitionsChanged;
    }

    public long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// Recomputed from assembly attributes on every read; see GetApplicationVersion.
    /// </summary>
    public string ApplicationVersion => GetApplicationVersion();

    public DateTimeOffset ApplicationStartedAt => ProcessStartedAt;

    /// <summary>
    /// Each of these three properties resolves the endpoint anew, so a settings change shows up on
    /// the next read without any invalidation.
    /// </summary>
    public string DashboardBindAddress => GetDashboardEndpoint().BindAddress;

    public int DashboardPort => GetDashboardEndpoint().Port;

    public string DashboardUrl => GetDashboardEndpoint().Url;

    /// <summary>
    /// Reading this can write a new node id into settings the first time, through
    /// GetOrCreateNodeId.
    /// </summary>
    public DashboardNodeIdentity NodeIdentity => GetNodeIdentity();

    /// <summary>
    /// Holds _lock across both the reuse check and the build, so concurrent callers wait for one
    /// build instead of running two. forceReload skips the reuse check but still replaces the
    /// cache. An Invalidate racing a build increments the version first and then waits for _lock
    /// before nulling the cache, so the next call rebuilds either way.
    /// </summary>
    public OperationalDashboardSnapshot GetSnapshot(bool forceReload = false)
    {
        lock (_lock)
        {
            // Reuse needs a cached snapshot, no forced reload, a matching version, freshness and
            // unchanged workspace state; see CanReuseSnapshot.
            if (!forceReload && _snapshot is not null && CanReuseSnapshot(_snapshot))
            {
                return _snapshot;
            }

            // The version is read here, before any loading starts. An invalidation during the
            // build therefore leaves a mismatch that forces the next call to rebuild.
            _snapshot = BuildSnapshot(Version);
            return _snapshot;
        }
    }

    /// <summary>
    /// Builds a lighter status record on every call, without using the cache. Load failures are
    /// collected into errors and reported through the error flag and list instead of being thrown.
    /// Workers count as active when any pool has active workers or a run-one count.
    /// </summary>
    public AppWorkspaceStatusDto GetAppWorkspaceStatus()
    {
        var errors = new List<string>();
        var workspace = _workspaceServices.CurrentWorkspace;
        // Task counts are keyed by task status enum names, using a case-insensitive dictionary.
        var countsByStatus = LoadTaskCounts(errors);
        var workerSummary = LoadWorkerSummaryPage(errors);
        var activeRun = LoadActiveRun(errors);
        // A missing key leaves taskRunningCount at 0. For example, statuses Running×2 and Failed×1
        // give 2, and no running task gives 0.
        countsByStatus.TryGetValue("Running", out var taskRunningCount);
        var unreadNotifications = LoadUnreadNotificationCount(errors);
        var endpoint = GetDashboardEndpoint();
        var nodeIdentity = GetNodeIdentity();
        var observerUrl = GetObserverUrl();
        return new AppWorkspaceStatusDto(
            DateTimeOffset.UtcNow,
            workspace is not null,
            workspace?.Name,
            workspace?.RootPath,
            _workspaceServices.ActiveWorkflowName,
            workerSummary.ActiveWorkerCount > 0 || workerSummary.ActiveRunOneCount > 0,
            workerSummary.PausedCount > 0,
            taskRunningCount,
            unreadNotifications,
            activeRun,
            errors.Count > 0,
            errors,
            Version,
            ApplicationVersion,
            ApplicationStartedAt,
            endpoint.BindAddress,
            endpoint.Port,
            endpoint.Url,
            nodeIdentity,
            nodeIdentity.NodeId,
            nodeIdentity.NodeName,
            nodeIdentity.NodeRole,
            nodeIdentity.MachineName,
            workerSummary.CountsByStatus,
            workerSummary.RunningCount,
            workerSummary.PausedCount,
            workerSummary.FailedCount,
            workerSummary.IdleCount,
            workerSummary.StoppedCount,
            workerSummary.StalledCount,
            observerUrl);
    }

    /// <summary>
    /// Lists runs of the active workflow from offset 0, with no status filter. The total comes from
    /// the ledger overview's TotalRuns. Exceptions are not caught here; LoadRecentRunPage wraps
    /// this call for snapshot use.
    /// </summary>
    public OperationalListPage<OperationalWorkflowRunSummary> GetRunSummary(int take = 25)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            // Without a ledger the page is empty, but it still reports the clamped limit, the same
            // limit a populated page would show.
            return new OperationalListPage<OperationalWorkflowRunSummary>(
                Array.Empty<OperationalWorkflowRunSummary>(),
                0,
                ClampTake(take, MaxQueues),
                false,
                false);
        }

        // For example, take 0 becomes 1, take 25 stays 25 and take 500 becomes MaxQueues (100).
        var limit = ClampTake(take, MaxQueues);
        var items = ledger.ListRuns(_workspaceServices.ActiveWorkflowName, null, 0, limit)
            .Select(ToRunSummary)
            .ToList();
        var totalCount = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = _workspaceServices.ActiveWorkflowName
        }).TotalRuns;
        // Truncated is true when the overview reports more runs than were listed, e.g. 40 total
        // runs with 25 items.
        return new OperationalListPage<OperationalWorkflowRunSummary>(
            items,
            totalCount,
            limit,
            totalCount > items.Count,
            false);
    }

    public IReadOnlyList<OperationalWorkflowRunSummary> GetRuns(int take = 25)
        => GetRunSummary(take).Items;

    /// <summary>
    /// Returns null for a missing ledger, a blank id or an unknown run. Otherwise it combines the
    /// run summary, its stage counts, its reconciliation (which may itself be null) and its
    /// attention items, looked up under the run's own workflow.
    /// </summary>
    public OperationalWorkflowRunDetail? GetRun(string runId)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null || string.IsNullOrWhiteSpace(runId))
        {
            return null;
        }

        var run = ledger.GetRun(runId);
        if (run is null)
        {
            return null;
        }

        return new OperationalWorkflowRunDetail(
            ToRunSummary(run),
            GetStageStateCounts(runId),
            GetReconciliation(runId),
            GetRunAttentionSummary(runId).Items);
    }

    /// <summary>
    /// Returns an empty list rather than null when there is no ledger or id. GetRunStageStateCounts
    /// below uses null to mean the run was not found.
    /// </summary>
    public IReadOnlyList<OperationalWorkflowStageStateCount> GetStageStateCounts(string runId)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null || string.IsNullOrWhiteSpace(runId))
        {
            return Array.Empty<OperationalWorkflowStageStateCount>();
        }

        var counts = ledger.CountStageStates(new WorkflowStageStateCountQuery
        {
            RunId = runId
        });
        return counts.Select(ToStageStateCount).ToList();
    }

    /// <summary>
    /// Adds a run existence check, so callers can tell an unknown run (null) from a known run with
    /// no stage counts (empty list).
    /// </summary>
    public IReadOnlyList<OperationalWorkflowStageStateCount>? GetRunStageStateCounts(string runId)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null || string.IsNullOrWhiteSpace(runId) || ledger.GetRun(runId) is null)
        {
            return null;
        }

        return GetStageStateCounts(runId);
    }

    /// <summary>
    /// Uses a fresh local errors list. Any messages reach the caller only through the page's own
    /// degraded flag and errors.
    /// </summary>
    public OperationalQueueSummaryPage GetQueueSummary()
    {
        var errors = new List<string>();
        return LoadQueueSummaryPage(errors);
    }

    public IReadOnlyList<OperationalQueueSummary> GetQueues()
    {
        return GetQueueSummary().Items;
    }

    public OperationalWorkerPoolSummaryPage GetWorkerSummary()
    {
        var errors = new List<string>();
        return LoadWorkerSummaryPage(errors);
    }

    public IReadOnlyList<OperationalWorkerPoolSummary> GetWorkers()
    {
        return GetWorkerSummary().Items;
    }

    /// <summary>
    /// Merges failed script tasks with failed workflow runs of the active workflow, newest first by
    /// end time or else start time. Each source contributes up to limit items, then the merged list
    /// is cut to limit again. For example, with limit 25, 30 failed tasks and 10 failed runs, 35
    /// candidates shrink to the 25 newest, the total is 40 and truncated is true.
    /// </summary>
    public OperationalListPage<OperationalTaskFailure> GetRecentFailureSummary(int take = 25)
    {
        var limit = ClampTake(take, MaxQueues);
        // Materialized first so that taskFailures.Count is the full number of failed tasks, not
        // just the listed ones.
        var taskFailures = _taskManager.GetTasks()
            .Where(task => task.Status == ScriptTaskStatus.Failed)
            .ToList();
        var taskItems = taskFailures
            .OrderByDescending(task => task.EndTime ?? task.StartTime)
            .Take(limit)
            .Select(task => new OperationalTaskFailure(
                task.Id,
                task.Name,
                task.Origin.ToString(),
                task.Status.ToString(),
                task.StartTime,
                task.EndTime,
                task.Error,
                task.QueueName,
                task.QueueItemKey,
                task.WorkerIndex,
                task.McpToolName,
                task.TriggerEvent,
                "task"))
            .ToList();

        // Without a ledger, only script task failures are reported, and the total is the failed
        // task count.
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            return new OperationalListPage<OperationalTaskFailure>(
                taskItems,
                taskFailures.Count,
                limit,
                taskFailures.Count > taskItems.Count,
                false);
        }

        // The failed run total comes from the overview's "failed" key, looked up with that
        // dictionary's own comparer. A missing key counts as 0.
        var failedRunCount = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = _workspaceServices.ActiveWorkflowName
        }).RunCountsByStatus.TryGetValue("failed", out var runCount) ? runCount : 0;
        // These run failures are tagged "workflow_run" and carry the workflow name and run id,
        // which task failures leave out. Task failures pass only the "task" tag.
        var runFailures = ledger.ListRuns(_workspaceServices.ActiveWorkflowName, "failed", 0, limit)
            .Select(run => new OperationalTaskFailure(
                run.Id,
                $"Workflow run: {run.WorkflowName}",
                "WorkflowLedger",
                run.Status,
                run.StartedAt,
                run.FinishedAt,
                run.LastError,
                null,
                null,
                null,
                null,
                null,
                "workflow_run",
                run.WorkflowName,
                run.Id));

        var items = taskItems
            .Concat(runFailures)
            .OrderByDescending(failure => failure.EndTime ?? failure.StartTime)
            .Take(limit)
            .ToList();
        // The total adds every failed task to every failed run, so it can exceed the number of
        // merged items listed.
        var totalCount = taskFailures.Count + failedRunCount;
        return new OperationalListPage<OperationalTaskFailure>(
            items,
            totalCount,
            limit,
            totalCount > items.Count,
            false);
    }

    public IReadOnlyList<OperationalTaskFailure> GetRecentFailures(int take = 25)
        => GetRecentFailureSummary(take).Items;

    /// <summary>
    /// Reads attention items for the active workflow, optionally narrowed to one run, with the page
    /// size clamped to 1..200. The total is the overview's AttentionCount, not the number of items
    /// returned.
    /// </summary>
    public OperationalListPage<OperationalAttentionItem> GetAttentionSummary(string? runId = null, int take = 50)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            return new OperationalListPage<OperationalAttentionItem>(
                Array.Empty<OperationalAttentionItem>(),
                0,
                ClampTake(take, 200),
                false,
                false);
        }

        var limit = ClampTake(take, 200);
        var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = _workspaceServices.ActiveWorkflowName,
            RunId = string.IsNullOrWhiteSpace(runId) ? null : runId,
            NowUtc = DateTime.UtcNow,
            AttentionTake = limit
        });
        var items = overview.AttentionItems.Select(ToAttentionItem).ToList();
        return new OperationalListPage<OperationalAttentionItem>(
            items,
            overview.AttentionCount,
            limit,
            overview.AttentionCount > items.Count,
            false);
    }

    /// <summary>
    /// Looks up the run first and then queries attention under that run's own workflow name rather
    /// than the active workflow. A run of a different workflow therefore still gets its items. An
    /// unknown run gives an empty page.
    /// </summary>
    public OperationalListPage<OperationalAttentionItem> GetRunAttentionSummary(string runId, int take = 50)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null || string.IsNullOrWhiteSpace(runId))
        {
            return new OperationalListPage<OperationalAttentionItem>(
                Array.Empty<OperationalAttentionItem>(),
                0,
                ClampTake(take, 200),
                false,
                false);
        }

        var run = ledger.GetRun(runId);
        return run is null
            ? new OperationalListPage<OperationalAttentionItem>(Array.Empty<OperationalAttentionItem>(), 0, ClampTake(take, 200), false, false)
            : GetAttentionSummary(run.WorkflowName, runId, take);
    }

    /// <summary>
    /// Same query as the public overload, except the workflow name comes from the caller and may be
    /// null.
    /// </summary>
    private OperationalListPage<OperationalAttentionItem> GetAttentionSummary(string? workflowName, string? runId, int take)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            return new OperationalListPage<OperationalAttentionItem>(
                Array.Empty<OperationalAttentionItem>(),
                0,
                ClampTake(take, 200),
                false,
                false);
        }

        var limit = ClampTake(take, 200);
        var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = workflowName,
            RunId = string.IsNullOrWhiteSpace(runId) ? null : runId,
            NowUtc = DateTime.UtcNow,
            AttentionTake = limit
        });
        var items = overview.AttentionItems.Select(ToAttentionItem).ToList();
        return new OperationalListPage<OperationalAttentionItem>(
            items,
            overview.AttentionCount,
            limit,
            overview.AttentionCount > items.Count,
            false);
    }

    public IReadOnlyList<OperationalAttentionItem> GetAttentionItems(string? runId = null, int take = 50)
        => GetAttentionSummary(runId, take).Items;

    /// <summary>
    /// Returns null for a missing ledger or blank id. It also returns null when ReconcileRun throws
    /// an InvalidOperationException, ArgumentException or KeyNotFoundException. Other exceptions
    /// propagate; LoadActiveRunReconciliation catches those during snapshot builds.
    /// </summary>
    public OperationalCrawlReconciliation? GetReconciliation(string runId)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null || string.IsNullOrWhiteSpace(runId))
        {
            return null;
        }

        try
        {
            var reconciliation = ledger.ReconcileRun(new WorkflowRunReconciliationQuery { RunId = runId });
            return ToReconciliation(reconciliation);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each subscription adds its observer under _invalidationLock, and disposing the subscription
    /// removes it again. Past invalidations are not replayed. OnNext runs synchronously on
    /// whichever thread called Invalidate, such as the bus pipeline or the thread raising a
    /// workspace or worker event.
    /// </summary>
    public IObservable<OperationalDashboardInvalidation> ObserveInvalidations()
    {
        return System.Reactive.Linq.Observable.Create<OperationalDashboardInvalidation>(observer =>
        {
            lock (_invalidationLock)
            {
                // After Dispose, new subscribers are completed at once and are never added to the
                // list.
                if (_disposed)
                {
                    observer.OnCompleted();
                    return System.Reactive.Disposables.Disposable.Empty;
                }

                _invalidationObservers.Add(observer);
            }

            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                lock (_invalidationLock)
                {
                    _invalidationObservers.Remove(observer);
                }
            });
        });
    }

    private void OnWorkspaceServicesChanged()
        => Invalidate("workspace_services_changed");

    private void OnActiveWorkflowChanged(string? _)
        => Invalidate("active_workflow_changed");

    private void OnWorkerDefinitionsChanged()
        => Invalidate("worker_definitions_changed");

    /// <summary>
    /// Increments the version before clearing the cache, then publishes outside both locks. A
    /// GetSnapshot call that starts in between therefore sees a version mismatch instead of reusing
    /// stale data. Calls after Dispose do nothing.
    /// </summary>
    private void Invalidate(string reason)
    {
        if (_disposed)
        {
            return;
        }

        // The incremented value travels in the invalidation message, so subscribers can compare it
        // with a snapshot's Version.
        var version = Interlocked.Increment(ref _version);
        lock (_lock)
        {
            _snapshot = null;
        }

        PublishInvalidation(new OperationalDashboardInvalidation(DateTimeOffset.UtcNow, version, reason));
    }

    /// <summary>
    /// Copies the observer list under the lock and calls observers outside it, so an observer may
    /// subscribe or unsubscribe from inside OnNext. An exception from one observer is swallowed so
    /// the others are still notified.
    /// </summary>
    private void PublishInvalidation(OperationalDashboardInvalidation invalidation)
    {
        IObserver<OperationalDashboardInvalidation>[] observers;
        lock (_invalidationLock)
        {
            observers = _invalidationObservers.ToArray();
        }

        foreach (var observer in observers)
        {
            try
            {
                observer.OnNext(invalidation);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every loader appends to one shared errors list, and HasErrors is evaluated only after all
    /// loaders have run. Pages that copy the list when they finish, such as the queue and worker
    /// pages, include whatever earlier loaders had already added. A failing active-run lookup can
    /// therefore also appear in the queue page's errors.
    /// </summary>
    private OperationalDashboardSnapshot BuildSnapshot(long version)
    {
        var errors = new List<string>();
        var workspace = _workspaceServices.CurrentWorkspace;
        // Loaded before the reconciliation below, which needs the active run's id.
        var activeRun = LoadActiveRun(errors);
        var queues = LoadQueueSummaryPage(errors);
        var workers = LoadWorkerSummaryPage(errors);
        var recentRuns = LoadRecentRunPage(errors);
        var recentFailures = LoadRecentFailurePage(errors);
        var attentionItems = LoadAttentionPage(errors);
        var endpoint = GetDashboardEndpoint();
        var nodeIdentity = GetNodeIdentity();
        var observerUrl = GetObserverUrl();
        var countsByStatus = LoadTaskCounts(errors);
        var workflowLedger = LoadWorkflowLedgerSummary(errors);
        var unreadNotificationCount = LoadUnreadNotificationCount(errors);
        var activeReconciliation = LoadActiveRunReconciliation(errors, activeRun);
        return new OperationalDashboardSnapshot(
            version,
            DateTimeOffset.UtcNow,
            workspace?.Name,
            workspace?.RootPath,
            _workspaceServices.ActiveWorkflowName,
            queues.Items,
            workers.Items,
            countsByStatus,
            workflowLedger,
            unreadNotificationCount,
            errors,
            recentRuns.Items,
            recentFailures.Items,
            attentionItems.Items,
            activeReconciliation,
            activeRun,
            ApplicationVersion,
            ApplicationStartedAt,
            endpoint.BindAddress,
            endpoint.Port,
            endpoint.Url,
            errors.Count > 0,
            queues.TotalCount,
            queues.Limit,
            queues.Truncated,
            queues.TotalPendingCount,
            queues.TotalCheckedOutCount,
            queues.TotalCompletedCount,
            queues.TotalDeadLetterCount,
            queues.TotalsByState,
            workers.TotalCount,
            workers.Limit,
            workers.Truncated,
            workers.CountsByStatus,
            workers.RunningCount,
            workers.PausedCount,
            workers.FailedCount,
            workers.IdleCount,
            workers.StoppedCount,
            workers.StalledCount,
            recentRuns.TotalCount,
            recentRuns.Limit,
            recentRuns.Truncated,
            recentFailures.TotalCount,
            recentFailures.Limit,
            recentFailures.Truncated,
            attentionItems.TotalCount,
            attentionItems.Limit,
            attentionItems.Truncated,
            nodeIdentity,
            nodeIdentity.NodeId,
            nodeIdentity.NodeName,
            nodeIdentity.NodeRole,
            nodeIdentity.MachineName,
            observerUrl);
    }

    /// <summary>
    /// All three checks must pass. The workspace check is last, and it queries the ledger for the
    /// active run on every cache hit.
    /// </summary>
    private bool CanReuseSnapshot(OperationalDashboardSnapshot snapshot)
    {
        return snapshot.Version == Version
            && IsSnapshotFresh(snapshot)
            && IsSnapshotForCurrentWorkspaceState(snapshot);
    }

    /// <summary>
    /// For example, with the default 2 s window, a snapshot generated 1.5 s ago is fresh and one
    /// generated 2.5 s ago is stale.
    /// </summary>
    private bool IsSnapshotFresh(OperationalDashboardSnapshot snapshot)
    {
        if (_snapshotFreshness <= TimeSpan.Zero)
        {
            return false;
        }

        var age = DateTimeOffset.UtcNow - snapshot.GeneratedAt;
        return age <= _snapshotFreshness;
    }

    /// <summary>
    /// Compares workspace root path, active workflow name and active run id ordinally against the
    /// cached snapshot. Errors from this lookup go into a throwaway list. A failed lookup yields
    /// null, which matches only a snapshot that also had no active run.
    /// </summary>
    private bool IsSnapshotForCurrentWorkspaceState(OperationalDashboardSnapshot snapshot)
    {
        var workspace = _workspaceServices.CurrentWorkspace;
        var activeRun = LoadActiveRun(new List<string>());
        return string.Equals(snapshot.WorkspacePath, workspace?.RootPath, StringComparison.Ordinal)
            && string.Equals(snapshot.ActiveWorkflowName, _workspaceServices.ActiveWorkflowName, StringComparison.Ordinal)
            && string.Equals(snapshot.ActiveRun?.Id, activeRun?.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Calls CountByState for every queue, so the state totals cover all queues, while only the
    /// first MaxQueues queues become items. For example, 120 queues mean 120 counts, 100 items,
    /// TotalCount 120, Truncated true and totals over all 120. One failing queue adds an error and
    /// a zero-count item; a failure listing names gives a degraded empty page.
    /// </summary>
    private OperationalQueueSummaryPage LoadQueueSummaryPage(List<string> errors)
    {
        var repo = _workspaceServices.Queue;
        if (repo is null)
        {
            return EmptyQueueSummaryPage();
        }

        try
        {
            var queueNames = repo.GetQueueNames().ToList();
            // Case-insensitive, so states reported as "Pending" and "pending" by different queues
            // add up under one key.
            var totalsByState = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            var items = queueNames
                .Select((name, index) =>
                {
                    try
                    {
                        var countsByState = repo.CountByState(name);
                        AddQueueStateTotals(totalsByState, countsByState);
                        // Queues past the cap still add to the totals but yield null, which the
                        // Where below drops.
                        return index >= MaxQueues
                            ? null
                            : new OperationalQueueSummary(
                                name,
                                CountQueueState(countsByState, "Pending"),
                                countsByState,
                                CountQueueState(countsByState, "CheckedOut"),
                                CountQueueState(countsByState, "Completed"),
                                CountQueueState(countsByState, "DeadLetter"));
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Queue '{name}' summary failed: {ex.Message}");
                        return index >= MaxQueues
                            ? null
                            : new OperationalQueueSummary(name, 0, new Dictionary<string, int>(), 0, 0, 0);
                    }
                })
                .Where(summary => summary is not null)
                .Cast<OperationalQueueSummary>()
                .ToList();

            // The page-wide checked-out total uses ExtractCheckedOutCount, which matches
            // substrings, while each item's checked-out field uses CountQueueState with the exact
            // name "CheckedOut". A state such as "checked_out" therefore counts in the total but
            // not in the item field.
            return new OperationalQueueSummaryPage(
                items,
                queueNames.Count,
                MaxQueues,
                queueNames.Count > MaxQueues,
                CountQueueState(totalsByState, "Pending"),
                ExtractCheckedOutCount(totalsByState),
                CountQueueState(totalsByState, "Completed"),
                CountQueueState(totalsByState, "DeadLetter"),
                totalsByState,
                errors.Count > 0,
                errors.ToList());
        }
        catch (Exception ex)
        {
            errors.Add($"Queue summary failed: {ex.Message}");
            return EmptyQueueSummaryPage(degraded: true, errors.ToList());
        }
    }

    /// <summary>
    /// RunningCount adds the "running", "running-idle" and "waiting" pools. For example, running 2,
    /// running-idle 1, waiting 1 and paused 1 give RunningCount 4 and PausedCount 1. Counts and
    /// sums cover every pool, not only the first MaxWorkerPools.
    /// </summary>
    private OperationalWorkerPoolSummaryPage LoadWorkerSummaryPage(List<string> errors)
    {
        try
        {
            var workers = BuildWorkerSummaries(errors);
            var countsByStatus = CountWorkersByStatus(workers);
            return new OperationalWorkerPoolSummaryPage(
                workers.Take(MaxWorkerPools).ToList(),
                workers.Count,
                MaxWorkerPools,
                workers.Count > MaxWorkerPools,
                countsByStatus,
                CountWorkerStatus(countsByStatus, "running") + CountWorkerStatus(countsByStatus, "running-idle") + CountWorkerStatus(countsByStatus, "waiting"),
                CountWorkerStatus(countsByStatus, "paused"),
                CountWorkerStatus(countsByStatus, "failed"),
                CountWorkerStatus(countsByStatus, "idle"),
                CountWorkerStatus(countsByStatus, "stopped"),
                CountWorkerStatus(countsByStatus, "stalled"),
                errors.Count > 0,
                errors.ToList(),
                workers.Sum(item => item.ActiveWorkers),
                workers.Sum(item => item.ActiveRunOneCount),
                workers.Sum(item => item.InFlightItems));
        }
        catch (Exception ex)
        {
            errors.Add($"Worker summary failed: {ex.Message}");
            return EmptyWorkerSummaryPage(degraded: true, errors.ToList());
        }
    }

    /// <summary>
    /// Used when building the worker summaries throws. The page is flagged degraded with the errors
    /// gathered so far, and every count is zero.
    /// </summary>
    private static OperationalWorkerPoolSummaryPage EmptyWorkerSummaryPage(
        bool degraded = false,
        IReadOnlyList<string>? errors = null)
    {
        return new OperationalWorkerPoolSummaryPage(
            Array.Empty<OperationalWorkerPoolSummary>(),
            0,
            MaxWorkerPools,
            false,
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            0,
            0,
            0,
            0,
            0,
            0,
            degraded,
            errors,
            0,
            0,
            0);
    }

    /// <summary>
    /// Each configured definition, global ones first and then workflow ones, becomes one summary.
    /// It uses the live status for its queue if there is one, and otherwise a stopped or stalled
    /// placeholder. Statuses whose queue matches no definition become "dynamic" pools. A queue
    /// defined both globally and per workflow yields two summaries that share one status.
    /// </summary>
    private List<OperationalWorkerPoolSummary> BuildWorkerSummaries(List<string> errors)
    {
        var statuses = LoadWorkerPoolStatuses(errors);
        // Statuses with the same queue name, ignoring case, collapse to the first one reported.
        var statusesByQueue = statuses
            .GroupBy(status => status.Queue, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var definitions = GetWorkerDefinitions().ToList();
        // The union of configured and live queue names decides which queues get checked-out
        // counts; blank names are skipped.
        var dashboardQueues = definitions.Select(pair => pair.Definition.Queue)
            .Concat(statuses.Select(status => status.Queue))
            .Where(queue => !string.IsNullOrWhiteSpace(queue))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var checkedOutByQueue = LoadCheckedOutQueueCounts(dashboardQueues, errors);
        var summaries = new List<OperationalWorkerPoolSummary>();
        var configuredQueues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (definition, scope) in definitions)
        {
            configuredQueues.Add(definition.Queue);
            checkedOutByQueue.TryGetValue(definition.Queue, out var checkedOutCount);
            summaries.Add(statusesByQueue.TryGetValue(definition.Queue, out var status)
                ? ToWorkerSummary(status, scope, checkedOutCount)
                : ToStoppedWorkerSummary(definition, scope, checkedOutCount));
        }

        summaries.AddRange(statuses
            .Where(status => !configuredQueues.Contains(status.Queue))
            .Select(status =>
            {
                checkedOutByQueue.TryGetValue(status.Queue, out var checkedOutCount);
                return ToWorkerSummary(status, "dynamic", checkedOutCount);
            }));

        // Ordering by scope name places "dynamic" before "global" before "workflow", and sorts by
        // queue within each scope.
        return summaries
            .OrderBy(summary => summary.Scope, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.Queue, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Grouping ignores case, so each key keeps the casing of the first status seen with it.
    /// </summary>
    private static IReadOnlyDictionary<string, int> CountWorkersByStatus(
        IEnumerable<OperationalWorkerPoolSummary> workers)
    {
        return workers
            .GroupBy(worker => worker.Status, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
    }

    private static int CountWorkerStatus(IReadOnlyDictionary<string, int> countsByStatus, string status)
        => countsByStatus.TryGetValue(status, out var count) ? count : 0;

    /// <summary>
    /// A null result or an exception both give an empty list. In that case every configured pool
    /// falls through to ToStoppedWorkerSummary.
    /// </summary>
    private List<WorkerPoolStatus> LoadWorkerPoolStatuses(List<string> errors)
    {
        try
        {
            return _workerService.GetStatus(includeQueueCounts: true) ?? new List<WorkerPoolStatus>();
        }
        catch (Exception ex)
        {
            errors.Add($"Worker status failed: {ex.Message}");
            return new List<WorkerPoolStatus>();
        }
    }

    /// <summary>
    /// Makes its own CountByState call per queue, separate from the queue page's calls. A single
    /// failure abandons the whole dictionary, so every pool then reports zero checked-out items.
    /// </summary>
    private IReadOnlyDictionary<string, int> LoadCheckedOutQueueCounts(
        IReadOnlyList<string> queueNames,
        List<string> errors)
    {
        var repo = _workspaceServices.Queue;
        if (repo is null)
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var queueName in queueNames)
            {
                counts[queueName] = ExtractCheckedOutCount(repo.CountByState(queueName));
            }

            return counts;
        }
        catch (Exception ex)
        {
            errors.Add($"Queue checked-out summary failed: {ex.Message}");
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Keys are task status enum names, e.g. "Running" or "Failed", and lookups ignore case.
    /// </summary>
    private IReadOnlyDictionary<string, int> LoadTaskCounts(List<string> errors)
    {
        try
        {
            return _taskManager.GetTasks()
                .GroupBy(task => task.Status.ToString())
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            errors.Add($"Task summary failed: {ex.Message}");
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns null when there is no ledger or the overview throws. The snapshot then carries no
    /// ledger summary, and only the failure case adds an error.
    /// </summary>
    private OperationalWorkflowLedgerSummary? LoadWorkflowLedgerSummary(List<string> errors)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            return null;
        }

        try
        {
            // AttentionTake is fixed at 50 here, matching the default attention page size used by
            // LoadAttentionPage.
            var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
            {
                WorkflowName = _workspaceServices.ActiveWorkflowName,
                NowUtc = DateTime.UtcNow,
                AttentionTake = 50
            });

            return new OperationalWorkflowLedgerSummary(
                overview.TotalRuns,
                overview.TotalItems,
                overview.RunCountsByStatus,
                overview.ItemCountsByState,
                overview.ItemCountsByStage,
                overview.RetryReadyCount,
                overview.ActiveLeaseCount,
                overview.ExpiredLeaseCount,
                overview.AttentionCount);
        }
        catch (Exception ex)
        {
            errors.Add($"Workflow ledger summary failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The three page wrappers below return an empty page with their nominal size (25, 25 or 50)
    /// when the underlying query throws.
    /// </summary>
    private OperationalListPage<OperationalWorkflowRunSummary> LoadRecentRunPage(List<string> errors)
    {
        try
        {
            return GetRunSummary(25);
        }
        catch (Exception ex)
        {
            errors.Add($"Recent runs failed: {ex.Message}");
            return new OperationalListPage<OperationalWorkflowRunSummary>(
                Array.Empty<OperationalWorkflowRunSummary>(),
                0,
                25,
                false,
                false);
        }
    }

    private OperationalListPage<OperationalTaskFailure> LoadRecentFailurePage(List<string> errors)
    {
        try
        {
            return GetRecentFailureSummary(25);
        }
        catch (Exception ex)
        {
            errors.Add($"Recent failures failed: {ex.Message}");
            return new OperationalListPage<OperationalTaskFailure>(
                Array.Empty<OperationalTaskFailure>(),
                0,
                25,
                false,
                false);
        }
    }

    private OperationalListPage<OperationalAttentionItem> LoadAttentionPage(List<string> errors)
    {
        try
        {
            return GetAttentionSummary(take: 50);
        }
        catch (Exception ex)
        {
            errors.Add($"Attention items failed: {ex.Message}");
            return new OperationalListPage<OperationalAttentionItem>(
                Array.Empty<OperationalAttentionItem>(),
                0,
                50,
                false,
                false);
        }
    }

    /// <summary>
    /// No active run means no reconciliation and no error.
    /// </summary>
    private OperationalCrawlReconciliation? LoadActiveRunReconciliation(
        List<string> errors,
        OperationalWorkflowRunSummary? activeRun)
    {
        try
        {
            return activeRun is null ? null : GetReconciliation(activeRun.Id);
        }
        catch (Exception ex)
        {
            errors.Add($"Active run reconciliation failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Wraps FindActiveRun so that a ledger failure becomes an error message and a null run.
    /// </summary>
    private OperationalWorkflowRunSummary? LoadActiveRun(List<string> errors)
    {
        try
        {
            return FindActiveRun();
        }
        catch (Exception ex)
        {
            errors.Add($"Active run summary failed: {ex.Message}");
            return null;
        }
    }

    private int LoadUnreadNotificationCount(List<string> errors)
    {
        try
        {
            return _notificationService.GetUnreadCount();
        }
        catch (Exception ex)
        {
            errors.Add($"Notification summary failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Maps any non-positive request to 1 and caps the rest at max. For example, -5 gives 1, 0
    /// gives 1, 30 with max 100 gives 30, and 300 gives 100.
    /// </summary>
    private static int ClampTake(int take, int max)
    {
        if (take <= 0)
        {
            return 1;
        }

        return Math.Min(take, max);
    }

    /// <summary>
    /// Prefers the informational version attribute, then the assembly version, then the literal
    /// "unknown". The result then passes through NormalizeApplicationVersion.
    /// </summary>
    private static string GetApplicationVersion()
    {
        var assembly = typeof(OperationalDashboardSnapshotService).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
        return NormalizeApplicationVersion(version);
    }

    /// <summary>
    /// Drops everything from the first '+', e.g. "2.1.0+build.7" becomes "2.1.0". A string with no
    /// '+', or one whose '+' is the first character, is returned unchanged.
    /// </summary>
    internal static string NormalizeApplicationVersion(string version)
    {
        var buildMetadataIndex = version.IndexOf('+');
        return buildMetadataIndex > 0
            ? version[..buildMetadataIndex]
            : version;
    }

    /// <summary>
    /// Converted to UTC so the value compares directly with the DateTimeOffset.UtcNow timestamps
    /// used elsewhere.
    /// </summary>
    private static DateTimeOffset LoadApplicationStartedAt()
    {
        try
        {
            return new DateTimeOffset(Process.GetCurrentProcess().StartTime.ToUniversalTime());
        }
        catch
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private (string BindAddress, int Port, string Url) GetDashboardEndpoint()
    {
        var bindAddress = _appSettings is not null
            ? HostedApiEndpointResolver.ResolveServerBindAddress(_launchOptions, _appSettings).ToString()
            : HostedApiEndpointResolver.ResolveBindAddress(_launchOptions.RemoteOpsHost ?? _launchOptions.DashboardHost ?? IPAddress.Loopback.ToString()).ToString();
        var port = _appSettings is not null
            ? HostedApiEndpointResolver.ResolveServerPort(_launchOptions, _appSettings)
            : _launchOptions.RemoteOpsPort ?? _launchOptions.DashboardPort ?? 9315;
        return (bindAddress, port, $"http://{FormatHostForUrl(bindAddress)}:{port}");
    }

    /// <summary>
    /// The node name comes from the launch option, then the setting, then the machine name. The
    /// role comes from the launch option, then the setting, and may stay null. Blank values count
    /// as absent, and the others are trimmed.
    /// </summary>
    private DashboardNodeIdentity GetNodeIdentity()
    {
        var machineName = GetMachineName();
        var nodeId = GetOrCreateNodeId();
        var nodeName = TrimToNull(_launchOptions.NodeName)
            ?? TrimToNull(_appSettings?.Get<string?>(DashboardNodeNameSettingKey))
            ?? machineName;
        var nodeRole = TrimToNull(_launchOptions.NodeRole)
            ?? TrimToNull(_appSettings?.Get<string?>(DashboardNodeRoleSettingKey));
        return new DashboardNodeIdentity(nodeId, nodeName, nodeRole, machineName);
    }

    private string? GetObserverUrl()
    {
        return TrimToNull(_appSettings?.Get<string?>(NodeObserverUrlSettingKey));
    }

    /// <summary>
    /// On the first call with a repository but no stored id, a new id is generated and saved, and
    /// later calls read that saved id back. Without a repository, the per-instance fallback is
    /// returned and nothing is persisted.
    /// </summary>
    private string GetOrCreateNodeId()
    {
        var settingsNodeId = TrimToNull(_appSettings?.Get<string?>(DashboardNodeIdSettingKey));
        if (settingsNodeId is not null)
        {
            return settingsNodeId;
        }

        if (_appSettings is null)
        {
            return _fallbackNodeId;
        }

        var newValue = NewNodeId();
        _appSettings.Set(DashboardNodeIdSettingKey, newValue);
        return newValue;
    }

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens after the prefix.
    /// </summary>
    private static string NewNodeId() => $"talletix-{Guid.NewGuid():N}";

    /// <summary>
    /// A blank machine name or an exception while reading it both give "unknown".
    /// </summary>
    private static string GetMachineName()
    {
        try
        {
            return string.IsNullOrWhiteSpace(Environment.MachineName) ? "unknown" : Environment.MachineName;
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// For example, "  edge-1 " becomes "edge-1", and "   " or null becomes null.
    /// </summary>
    private static string? TrimToNull(string? value)
         => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Only strings that parse as IPv6 addresses get square brackets, which URLs need because of
    /// the colons inside. IPv4 addresses and host names pass through unchanged.
    /// </summary>
    private static string FormatHostForUrl(string host)
        => IPAddress.TryParse(host, out var ipAddress) && ipAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{ipAddress}]"
            : host;

    private static OperationalWorkflowRunSummary ToRunSummary(WorkflowRun run)
    {
        return new OperationalWorkflowRunSummary(
            run.Id,
            run.WorkflowName,
            run.Status,
            run.Source,
            run.StartedAt,
            run.FinishedAt,
            run.LastError);
    }

    private static OperationalWorkflowStageStateCount ToStageStateCount(WorkflowStageStateCount count)
    {
        return new OperationalWorkflowStageStateCount(count.Stage, count.State, count.Count, count.ProblemCount);
    }

    private static OperationalAttentionItem ToAttentionItem(WorkflowLedgerAttentionItem item)
    {
        return new OperationalAttentionItem(
            item.Kind,
            item.Severity,
            item.WorkflowName,
            item.RunId,
            item.ItemId,
            item.ItemKey,
            item.Stage,
            item.State,
            item.Message,
            item.Timestamp,
            item.LastError);
    }

    /// <summary>
    /// Takes the first "running" run of the active workflow, in the ledger's listing order. If
    /// there is none, it takes the first run of any status. The "active" run can therefore be a
    /// finished or failed run.
    /// </summary>
    private OperationalWorkflowRunSummary? FindActiveRun()
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger is null)
        {
            return null;
        }

        var activeRun = ledger.ListRuns(_workspaceServices.ActiveWorkflowName, "running", 0, 1).FirstOrDefault();
        if (activeRun is not null)
        {
            return ToRunSummary(activeRun);
        }

        return ledger.ListRuns(_workspaceServices.ActiveWorkflowName, null, 0, 1)
            .Select(ToRunSummary)
            .FirstOrDefault();
    }

    /// <summary>
    /// Handoff completed is parse-queued plus parse-completed, and handoff attention is
    /// fetch-processed minus that, floored at zero. The attention count adds fetch-dead and
    /// fetch-retry-ready. For example, processed 100, queued 20 and completed 70 give 90 and 10;
    /// adding 2 dead and 3 retry-ready gives attention 15 and status "attention".
    /// </summary>
    private static OperationalCrawlReconciliation ToReconciliation(WorkflowRunReconciliation reconciliation)
    {
        var handoffCompletedCount = reconciliation.ParseIndexQueuedCount + reconciliation.ParseIndexCompletedCount;
        var handoffAttentionCount = Math.Max(0, reconciliation.FetchProcessedCount - handoffCompletedCount);
        var parseIndexBacklogCount = reconciliation.ParseIndexQueuedCount;
        var attentionCount = handoffAttentionCount
            + reconciliation.FetchDeadCount
            + reconciliation.FetchRetryReadyCount;
        // The combined attention count, not handoffAttentionCount alone, is passed as the first
        // argument, so dead or retry-ready fetches alone also yield "attention".
        var handoffStatus = GetHandoffStatus(
            attentionCount,
            parseIndexBacklogCount,
            reconciliation.FetchRunningCount,
            reconciliation.FetchLeasedCount);
        return new OperationalCrawlReconciliation(
            reconciliation.RunId,
            reconciliation.WorkflowName,
            reconciliation.TotalItems,
            reconciliation.StageStateCounts.Select(ToStageStateCount).ToList(),
            reconciliation.FetchProcessedCount,
            reconciliation.FetchSkippedCount,
            reconciliation.FetchDeadCount,
            reconciliation.FetchRetryReadyCount,
            reconciliation.FetchRunningCount,
            reconciliation.FetchLeasedCount,
            reconciliation.ParseIndexQueuedCount,
            reconciliation.ParseIndexCompletedCount,
            handoffCompletedCount,
            handoffAttentionCount,
            parseIndexBacklogCount,
            attentionCount,
            handoffStatus);
    }

    /// <summary>
    /// Precedence is attention, then in_progress, then healthy. For example, zero attention with a
    /// parse backlog of 20 gives "in_progress", and all zeros give "healthy".
    /// </summary>
    private static string GetHandoffStatus(
        int handoffAttentionCount,
        int parseIndexBacklogCount,
        int fetchRunningCount,
        int fetchLeasedCount)
    {
        if (handoffAttentionCount > 0)
        {
            return "attention";
        }

        if (parseIndexBacklogCount > 0 || fetchRunningCount > 0 || fetchLeasedCount > 0)
        {
            return "in_progress";
        }

        return "healthy";
    }

    /// <summary>
    /// A lazy iterator that yields global definitions first and then workflow definitions. Null
    /// collections are treated as empty.
    /// </summary>
    private IEnumerable<(WorkerPoolDefinition Definition, string Scope)> GetWorkerDefinitions()
    {
        foreach (var definition in _workerService.GlobalDefinitions ?? Array.Empty<WorkerPoolDefinition>())
        {
            yield return (definition, "global");
        }

        foreach (var definition in _workerService.WorkflowDefinitions ?? Array.Empty<WorkerPoolDefinition>())
        {
            yield return (definition, "workflow");
        }
    }

    private static OperationalWorkerPoolSummary ToWorkerSummary(
        WorkerPoolStatus status,
        string scope,
        int checkedOutCount)
    {
        return new OperationalWorkerPoolSummary(
            status.Queue,
            status.Script,
            status.DequeueStrategy,
            status.Concurrency,
            status.ActiveWorkers,
            status.Processed,
            status.Failed,
            status.Remaining,
            status.Paused,
            status.ActiveRunOneCount,
            GetWorkerPoolStatus(status, checkedOutCount),
            scope,
            checkedOutCount,
            status.InFlightItems,
            status.EligibleRemaining,
            status.HeldItemCount,
            status.HeldGroupCount,
            status.NextEligibleAt,
            status.WaitingReason);
    }

    /// <summary>
    /// Used for a configured pool with no live status. It reports "stalled" when its queue still
    /// has checked-out items and "stopped" otherwise, with all activity counts set to zero.
    /// </summary>
    private static OperationalWorkerPoolSummary ToStoppedWorkerSummary(
        WorkerPoolDefinition definition,
        string scope,
        int checkedOutCount)
    {
        return new OperationalWorkerPoolSummary(
            definition.Queue,
            definition.Script,
            definition.Dequeue,
            definition.Concurrency,
            0,
            0,
            0,
            0,
            false,
            0,
            checkedOutCount > 0 ? "stalled" : "stopped",
            scope,
            checkedOutCount,
            0,
            0,
            0,
            0,
            null,
            null);
    }

    /// <summary>
    /// Checks run in a fixed order. Paused wins even with items in flight, and in-flight items mean
    /// "running". The ordinal state "waiting" comes next, then active workers or a run-one count
    /// mean "running-idle". Checked-out items with no workers mean "stalled", and failures count
    /// only when none of those apply. For example, no workers, 3 checked out and 5 failed give
    /// "stalled".
    /// </summary>
    private static string GetWorkerPoolStatus(WorkerPoolStatus status, int checkedOutCount)
    {
        if (status.Paused)
        {
            return "paused";
        }

        if (status.InFlightItems > 0)
        {
            return "running";
        }

        if (status.State == "waiting")
        {
            return "waiting";
        }

        if (status.ActiveWorkers > 0 || status.ActiveRunOneCount > 0)
        {
            return "running-idle";
        }

        if (checkedOutCount > 0)
        {
            return "stalled";
        }

        if (status.Failed > 0)
        {
            return "failed";
        }

        return "idle";
    }

    /// <summary>
    /// Sums every state whose name contains both "checked" and "out", ignoring case. For example,
    /// {"CheckedOut":3, "checked-out":2, "Pending":5} gives 5.
    /// </summary>
    private static int ExtractCheckedOutCount(IReadOnlyDictionary<string, int> countsByState)
        => countsByState.Where(pair => IsCheckedOutState(pair.Key)).Sum(pair => pair.Value);

    /// <summary>
    /// Adds each state's count into the running totals, creating a key on first sight. The caller's
    /// case-insensitive dictionary merges keys that differ only in case.
    /// </summary>
    private static void AddQueueStateTotals(
        Dictionary<string, int> totalsByState,
        IReadOnlyDictionary<string, int> countsByState)
    {
        foreach (var (state, count) in countsByState)
        {
            totalsByState[state] = totalsByState.TryGetValue(state, out var current)
                ? current + count
                : count;
        }
    }

    private static OperationalQueueSummaryPage EmptyQueueSummaryPage(
        bool degraded = false,
        IReadOnlyList<string>? errors = null)
    {
        return new OperationalQueueSummaryPage(
            Array.Empty<OperationalQueueSummary>(),
            0,
            MaxQueues,
            false,
            0,
            0,
            0,
            0,
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            degraded,
            errors);
    }

    /// <summary>
    /// Tries a direct lookup with the dictionary's own comparer first, then a case-insensitive
    /// scan. A state missing from both yields the default pair's value, 0.
    /// </summary>
    private static int CountQueueState(IReadOnlyDictionary<string, int> countsByState, string state)
        => countsByState.TryGetValue(state, out var count)
            ? count
            : countsByState.FirstOrDefault(pair => string.Equals(pair.Key, state, StringComparison.OrdinalIgnoreCase)).Value;

    private static bool IsCheckedOutState(string state)
        => state.Contains("checked", StringComparison.OrdinalIgnoreCase)
        && state.Contains("out", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only these event types trigger invalidation; every other bus event is ignored.
    /// </summary>
    private static bool IsDashboardRelevantEvent(IOperationalEvent evt)
    {
        return evt is WorkspaceOpenedEvent or WorkspaceClosedEvent or ActiveWorkflowChangedEvent
            or QueueOperationalEvent
            or WorkerPoolStartedEvent or WorkerPoolStoppedEvent or WorkerPoolPausedEvent or WorkerPoolResumedEvent
            or WorkerItemStartedEvent or WorkerItemCompletedEvent or WorkerItemFailedEvent
            or ScriptTaskStartedEvent or ScriptTaskStatusChangedEvent or ScriptTasksClearedEvent
            or WorkflowLedgerChangedEvent or WorkflowLedgerOperationalEvent
            or NotificationChangedEvent;
    }

    /// <summary>
    /// Repeated calls return early because of the _disposed flag. The first call unhooks the three
    /// events, ends the bus subscription, then empties the observer list under its lock and
    /// completes each removed observer, swallowing any exception they throw.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // From here on, Invalidate returns early and new subscribers are completed immediately.
        _disposed = true;
        _workspaceServices.WorkspaceServicesChanged -= OnWorkspaceServicesChanged;
        _workspaceServices.ActiveWorkflowChanged -= OnActiveWorkflowChanged;
        _workerService.DefinitionsChanged -= OnWorkerDefinitionsChanged;
        _subscriptions.Dispose();

        IObserver<OperationalDashboardInvalidation>[] observers;
        lock (_invalidationLock)
        {
            observers = _invalidationObservers.ToArray();
            // Cleared under the lock, so subscriptions disposed later find nothing to remove and
            // no later publish reaches these observers.
            _invalidationObservers.Clear();
        }

        foreach (var observer in observers)
        {
            try
            {
                observer.OnCompleted();
            }
            catch
            {
            }
        }
    }
}
