/*
 * Runs queue items through script engines, either as persistent worker pools that keep dequeuing
 * or as one-shot RunOne executions that process a single item in the background. Pool definitions
 * come from a global queues.json and from workflow queues.json files. When a queue has no cached
 * definition, it is also looked up on disk in enabled workflows. Each processed item gets a task
 * registered with the task manager, a WorkerContext keyed by that task id, optional ledger
 * preparation, and, for browser-bound queues, a browser tab. Failures abort the queue checkout and
 * reconcile the linked ledger claim. Pool lifetimes share one lazily created
 * CancellationTokenSource, which is guarded by a startup counter so that Stop and Start can
 * overlap without disposing it under a starting pool.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Talletix.Services;
using Talletix.Data;
using Talletix.Scripting.Namespaces;

namespace Talletix.Scripting;

/// <summary>
/// The operational event bus and the language engine registry are optional. Every publish goes
/// through a null-conditional, so without a bus no pool or item events are emitted.
/// </summary>
public class QueueWorkerService(
    ScriptTaskManager taskManager,
    IScriptContextFactory contextFactory,
    IConsoleLogger log,
    StrategyRegistry strategyRegistry,
    IDispatcher dispatcher,
    IOperationalEventBus? operationalEvents = null,
    ScriptLanguageEngineRegistry? engineRegistry = null) : IQueueWorkerService
{
    /// <summary>
    /// When no registry is injected, the default registry is built once per service instance and
    /// used for language detection and engine creation on every item.
    /// </summary>
    private readonly ScriptLanguageEngineRegistry _engineRegistry = engineRegistry
        ?? ScriptLanguageEngineRegistry.CreateDefault();
    /// <summary>
    /// Maps a task id to the item that task is processing. Entries are added just before a script
    /// starts and removed in its finally block, so the map holds only in-flight items; GetStatus
    /// counts them per queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkerContext> _workerContexts = new();

    /// <summary>
    /// Active one-shot queue work. RunOne creates these; persistent pools do not.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveRunOne> _activeRunOnes = new();
    /// <summary>
    /// Holds a completion source keyed by task id, created only for exact workflow-run RunOne
    /// calls. The background task resolves it in its finally block, and
    /// WaitForRunOneCompletionAsync removes the entry once a waiter has observed it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<WorkerRunOneCompletion>> _scopedRunOneCompletions = new();

    /// <summary>
    /// A pool counts as running while at least one of its worker loops has not exited. ActiveCount
    /// is incremented before each loop starts and decremented when the loop returns, so this reads
    /// false for RunOne-only activity.
    /// </summary>
    public bool IsRunning => _pools.Any(p => p.IsRunning);
    /// <summary>
    /// Reads the volatile flag that worker loops poll between items. RunOneCore never consults it.
    /// </summary>
    public bool IsPaused => _paused;

    /// <summary>All loaded pool definitions (global + workflow).</summary>
    public IReadOnlyList<WorkerPoolDefinition> Definitions =>
        _globalDefinitions.Concat(_workflowDefinitions).ToList();

    /// <summary>Pool definitions from the global queues.json (infrastructure layer).</summary>
    public IReadOnlyList<WorkerPoolDefinition> GlobalDefinitions => _globalDefinitions.AsReadOnly();

    /// <summary>Pool definitions from the active workflow's queues.json (executable matrix layer).</summary>
    public IReadOnlyList<WorkerPoolDefinition> WorkflowDefinitions => _workflowDefinitions.AsReadOnly();

    /// <summary>
    /// This is the shared lifetime source that every pool worker's CTS is linked to.
    /// BeginPoolStartup creates it lazily. It is detached and cancelled only while
    /// _poolLifecycleSync is held and no pools, run-ones or startups remain.
    /// </summary>
    private CancellationTokenSource? _globalCts;
    /// <summary>
    /// Counts Start calls currently between BeginPoolStartup and EndPoolStartup. While it is
    /// non-zero, neither Stop nor EndPoolStartup releases _globalCts.
    /// </summary>
    private int _poolStartupsInProgress;
    /// <summary>
    /// This is a plain list mutated by Start, Stop and startup rollback. A pool is added only after
    /// all its tabs exist, and it is removed before it is asynchronously stopped, so it never lists
    /// a pool that is half built or already stopping.
    /// </summary>
    private readonly List<WorkerPool> _pools = new();
    /// <summary>
    /// This lock guards only _globalCts and _poolStartupsInProgress, not _pools or the definition
    /// lists.
    /// </summary>
    private readonly object _poolLifecycleSync = new();
    /// <summary>
    /// Both definition lists are replaced in place, with Clear followed by Add, rather than
    /// reassigned. ResolveDefinitions also appends discovered workflow definitions to
    /// _workflowDefinitions.
    /// </summary>
    private List<WorkerPoolDefinition> _globalDefinitions = new();
    private List<WorkerPoolDefinition> _workflowDefinitions = new();
    private volatile bool _paused;
    /// <summary>
    /// This is set by SetWorkspace and is required by RunOneCore and Start. When it is null,
    /// ResolveDefinitions returns only cached matches and skips the disk scan.
    /// </summary>
    private Workspace? _workspace;

    /// <summary>
    /// This event is raised after a load, an unload, or when ResolveDefinitions appends newly
    /// discovered workflow definitions to the cache.
    /// </summary>
    public event Action? DefinitionsChanged;

    public void SetWorkspace(Workspace workspace) => _workspace = workspace;

    /// <summary>Load global infrastructure queues from queues.json at the workspace root.</summary>
    public void LoadGlobalConfig(Workspace workspace)
    {
        // The list is cleared before reading, so a missing or invalid file leaves no global
        // definitions rather than the previous ones.
        _globalDefinitions.Clear();
        var basePath = workspace.RootPath;
        // The workspace root is passed as basePath, so global pool and strategy scripts resolve
        // relative to the root.
        LoadDefinitionsFromFile(workspace, workspace.GetAbsolutePath("queues.json"), basePath, "global", _globalDefinitions);
        DefinitionsChanged?.Invoke();
    }

    /// <summary>Load workflow-scoped queues from a specific workflow directory.</summary>
    public void LoadWorkflowConfig(string workflowPath, Workspace workspace)
    {
        // As with the global layer, the previous workflow definitions are dropped first. Pools
        // already running from them keep running, because only UnloadWorkflow stops them.
        _workflowDefinitions.Clear();
        // Workflow scripts resolve relative to the workflow directory, which is passed as basePath
        // below.
        var queuesPath = Path.Combine(workflowPath, "queues.json");
        LoadDefinitionsFromFile(workspace, queuesPath, workflowPath, "workflow", _workflowDefinitions);
        DefinitionsChanged?.Invoke();
    }

    /// <summary>Remove all workflow-level definitions and stop pools associated with them.</summary>
    public void UnloadWorkflow()
    {
        // Stop pools that belong to the workflow layer
        var workflowQueueNames = _workflowDefinitions.Select(d => d.Queue).ToHashSet();
        // Stop(queueName) also cancels RunOne tasks for that queue. It is only reached when a pool
        // exists, so RunOne-only queues of this workflow are left running.
        foreach (var queueName in workflowQueueNames)
        {
            // The match is exact and case-sensitive here, unlike ResolvePoolDefinition, which
            // ignores case.
            var running = _pools.FirstOrDefault(p => p.Config.QueueName == queueName);
            if (running is not null)
                Stop(queueName);
        }

        // The definitions are cleared after the pools are stopped, so the loop above still sees
        // the workflow's queue names.
        _workflowDefinitions.Clear();
        DefinitionsChanged?.Invoke();
    }

    /// <summary>Clear all loaded definitions and stop all running pools.</summary>
    public void UnloadAll()
    {
        // Stop is called only when some pool still has an active loop. Stop() with no name cancels
        // every pool and RunOne and may release the shared lifetime source.
        if (IsRunning) Stop();
        _globalDefinitions.Clear();
        _workflowDefinitions.Clear();
        DefinitionsChanged?.Invoke();
    }

    // IQueueWorkerService — backwards-compatible with code calling LoadConfig/Unload
    public void LoadConfig(Workspace workspace) => LoadGlobalConfig(workspace);
    /// <summary>
    /// This delegates to UnloadAll, so the legacy Unload clears both layers, not just the global
    /// one.
    /// </summary>
    public void Unload() => UnloadAll();

    /// <summary>
    /// This parses one queues.json and appends the valid pools to the supplied list. Strategies are
    /// registered first, so a pool whose dequeue strategy names a custom id finds it registered by
    /// the time the pool starts. Pools missing a queue name or script, or whose script cannot be
    /// resolved, are skipped with a warning. Any read or parse exception is logged and swallowed,
    /// and definitions appended before the exception stay in the list.
    /// </summary>
    private void LoadDefinitionsFromFile(Workspace workspace, string queuesPath, string basePath,
        string tier, List<WorkerPoolDefinition> definitions)
    {
        // A missing file is not an error. The caller has already cleared the list, so that layer
        // simply ends up empty.
        if (!File.Exists(queuesPath))
        {
            log.Log("INFO", $"[Workers] No queues.json found ({tier})");
            return;
        }

        try
        {
            var json = File.ReadAllText(queuesPath);
            // A JSON literal null deserialises to a null config. The null-conditional checks below
            // treat that the same as a file with no pools.
            var config = System.Text.Json.JsonSerializer.Deserialize<WorkersJsonConfig>(json);

            // Apply queue-local dequeue strategies before any pool definitions are
            // cached or started. A strategy file is resolved through the same script
            // storage as a pool script.
            if (config?.Strategies is not null && config.Strategies.Count > 0)
            {
                // This mirrors RegisterStrategies, which the discovery path uses for the same job.
                int strategiesRegistered = 0;
                foreach (var (id, relativePath) in config.Strategies)
                {
                    // Strategy scripts use the same resolution as pool scripts. The attempted path
                    // is rebuilt only for the warning message.
                    var strategyPath = workspace.ResolveScriptPath(relativePath, basePath);
                    if (strategyPath is null)
                    {
                        var attemptedPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
                        log.Log("WARN", $"[Workers] Strategy script not found for '{id}': '{relativePath}'. Tried: {attemptedPath} ({tier})");
                        continue;
                    }

                    strategyRegistry.Register(id, StrategyRegistry.StrategyKind.File, strategyPath);
                    strategiesRegistered++;
                }

                if (strategiesRegistered > 0)
                    log.Log("INFO", $"[Workers] Registered {strategiesRegistered} custom strategy(ies) from queues.json ({tier})");
            }

            // Strategies from a file with no pools stay registered, because registration happened
            // above.
            if (config?.Pools is null || config.Pools.Count == 0)
            {
                log.Log("INFO", $"[Workers] queues.json loaded but contains no pools ({tier})");
                return;
            }

            int loaded = 0;
            foreach (var def in config.Pools)
            {
                // The pool is skipped with a warning rather than failing the whole file, so the
                // other pools in the same file still load.
                if (string.IsNullOrWhiteSpace(def.Queue) || string.IsNullOrWhiteSpace(def.Script))
                {
                    log.Log("WARN", $"[Workers] Skipping pool definition with missing queue or script ({tier})");
                    continue;
                }

                // BasePath is stored on the definition because RunOneCore and Start resolve the
                // script again later against this same directory.
                def.BasePath = basePath;

                // Verify script exists
                if (workspace.ResolveScriptPath(def.Script, def.BasePath) is null)
                {
                    var attemptedPath = Path.GetFullPath(Path.Combine(basePath, def.Script));
                    log.Log("WARN", $"[Workers] Script not found for pool '{def.Queue}': '{def.Script}'. Tried: {attemptedPath} ({tier})");
                    continue;
                }

                // The script is checked here and resolved again at run time, so a script deleted
                // after loading surfaces as a FileNotFoundException from RunOneCore or Start.
                definitions.Add(def);
                loaded++;
            }

            log.Log("INFO", $"[Workers] Loaded {loaded} pool definition(s) from queues.json ({tier})");
        }
        catch (Exception ex)
        {
            // Pools appended before the failure remain. For example, an exception while resolving
            // the third pool keeps the first two.
            log.Log("ERROR", $"[Workers] Failed to parse queues.json ({tier}): {ex.Message}");
        }
    }

    /// <summary>
    /// Start a worker pool for a queue from its resolved definition.
    /// </summary>
    public void StartPool(string queueName)
    {
        // The definition is resolved through the cache first and then through enabled workflows on
        // disk, so a queue whose workflow has not been loaded can still be started.
        var definition = ResolvePoolDefinition(queueName)
            ?? throw new InvalidOperationException($"No pool definition found for queue '{queueName}'");
        // The tab-clearing and layout options only take effect for the first pool. Start rejects
        // ClearTabs while pools exist, and re-laying out windows would disturb the tabs of running
        // pools.
        bool hasExistingPools = _pools.Count > 0;
        // This builds a single-pool start request. The script path is passed unresolved, and Start
        // resolves it against the definition's BasePath.
        var config = new WorkerStartConfig
        {
            ClearTabs = definition.ClearTabs && !hasExistingPools,
            Layout = hasExistingPools ? null : definition.Layout,
            Workers =
            [
                new WorkerPoolConfig
                {
                    QueueName = definition.Queue,
                    ScriptPath = definition.Script,
                    Concurrency = definition.Concurrency,
                    ThrottleRequestsPerMinute = definition.Throttle,
                    DequeueStrategy = definition.Dequeue,
                    RequiresWorkflowEnvelope = definition.RequiresWorkflowEnvelope,
                    RequiresBrowser = definition.RequiresBrowser,
                }
            ]
        };

        // The pool is started with the default System origin, so its tabs are created with
        // TabOrigin.User.
        Start(config);
    }

    /// <summary>Process a single queue item without starting a persistent pool.</summary>
    public void RunOne(string queueName, bool debug = false)
    {
        // The detailed result is discarded, so callers cannot tell an empty queue from a started
        // item.
        RunOneDetailed(queueName, debug);
    }

    public WorkerRunOneResult RunOneDetailed(string queueName, bool debug = false)
    {
        // A null run id selects the queue's configured dequeue strategy, not the exact-run
        // dequeue.
        return RunOneCore(queueName, workflowRunId: null, debug);
    }

    public WorkerRunOneResult RunOneForWorkflowRunDetailed(
        string queueName,
        string workflowRunId,
        bool debug = false)
    {
        // A blank id is rejected, because RunOneCore treats a null id as an ordinary dequeue. The
        // id is trimmed before use.
        if (string.IsNullOrWhiteSpace(workflowRunId))
            throw new ArgumentException("Workflow run id is required.", nameof(workflowRunId));

        return RunOneCore(queueName, workflowRunId.Trim(), debug);
    }

    /// <summary>
    /// This claims one item and launches its script on a background task, returning as soon as the
    /// task is queued. The checks run in order: definition, workspace, script path, debug language,
    /// exact-run status, dequeue, ledger preparation, then tab creation. Each failure before launch
    /// returns a result with Started false, or throws, and aborts any checkout already taken. After
    /// launch, the outcome is delivered only through the task manager, operational events, logs
    /// and, for exact-run calls, the scoped completion source.
    /// </summary>
    private WorkerRunOneResult RunOneCore(string queueName, string? workflowRunId, bool debug)
    {
        var definition = ResolvePoolDefinition(queueName)
            ?? throw new InvalidOperationException($"No pool definition found for queue '{queueName}'");

        // This check comes after definition resolution, and ResolveDefinitions tolerates a null
        // workspace. That lets an unknown queue report a missing definition rather than a missing
        // workspace.
        if (_workspace is null)
            throw new InvalidOperationException("g.workers requires an open workspace");

        var ws = _workspace;

        // The script is resolved against the definition's own directory. For workflow definitions
        // that is the workflow folder, and for global ones the workspace root.
        var scriptPath = ws.ResolveScriptPath(definition.Script, definition.BasePath);
        if (scriptPath is null)
        {
            var attemptedPath = Path.GetFullPath(Path.Combine(definition.BasePath ?? ws.RootPath, definition.Script));
            throw new FileNotFoundException(
                $"Worker script not found: '{definition.Script}'. Tried: {attemptedPath}");
        }

        // Debugging is only offered for JavaScript, since the engine is later created with a
        // DevTools port. Other languages fail before any item is dequeued.
        if (debug && _engineRegistry.DetectLanguage(scriptPath) != ScriptLanguage.JavaScript)
            throw new InvalidOperationException(
                "DevTools debugging is only supported for JavaScript worker scripts.");

        // One-shot context — not tracked in _pools, runs independently
        var ctx = contextFactory.Create();
        // The ledger is captured from the first context and is reused by the background task for
        // aborting linked work, so both stages see the same repository instance.
        IWorkflowLedgerRepository? workflowLedger = ctx.WorkflowLedger;
        if (workflowRunId is not null)
        {
            // Exact-run execution requires a ledger. Without one, this throws before dequeuing, so
            // the queue is untouched.
            var expectedRun = (workflowLedger
                ?? throw new InvalidOperationException(
                    "Exact workflow-run execution requires an open workflow ledger")).GetRun(workflowRunId);
            // Only a run whose status is exactly "running" (ordinal comparison) may claim work. A
            // missing run reports the state "missing", and nothing is dequeued in either case.
            if (expectedRun is null
                || !string.Equals(expectedRun.Status, "running", StringComparison.Ordinal))
            {
                var state = expectedRun?.Status ?? "missing";
                var message =
                    $"Workflow run '{workflowRunId}' is {state}; exact-run queue work was not claimed.";
                log.Log("WARN", "[Workers] RunOne: " + message);
                return new WorkerRunOneResult
                {
                    QueueName = queueName,
                    WorkflowRunId = workflowRunId,
                    Empty = false,
                    Started = false,
                    Message = message
                };
            }
        }
        // The queue repository is required. A null repository throws here, before anything is
        // checked out.
        var queueRepo = ctx.Queue
            ?? throw new InvalidOperationException("No queue repository (workspace closed?)");
        // An exact-run call dequeues only items belonging to that workflow run and ignores the
        // definition's dequeue strategy.
        var dequeued = workflowRunId is null
            ? queueRepo.Dequeue(queueName, definition.Dequeue)
            : queueRepo.DequeueWorkflowRun(queueName, workflowRunId);
        // Empty is true only on this path. The not-running and failure paths return Empty false
        // and Started false, which lets a caller tell "nothing to do" from "blocked".
        if (dequeued is null)
        {
            var exactSuffix = workflowRunId is null ? string.Empty : $" for workflow run '{workflowRunId}'";
            log.Log("INFO", $"[Workers] RunOne: queue '{queueName}' is empty" + exactSuffix);
            return new WorkerRunOneResult
            {
                QueueName = queueName,
                WorkflowRunId = workflowRunId,
                Empty = true,
                Started = false,
                Message = $"Queue '{queueName}' is empty{exactSuffix}"
            };
        }

        var (checkoutId, queueItem) = dequeued.Value;
        // This links the checked-out item to its workflow ledger item. When the definition
        // requires a workflow envelope, a missing ledger or envelope makes preparation fail rather
        // than pass through.
        var preparation = QueueLedgerConsistencyHelper.PrepareLinkedWorkflowItemForQueueWork(
            workflowLedger,
            queueName,
            checkoutId,
            queueItem.JsonData,
            source: "queue-worker-service",
            eventType: "queue_processing_prepared",
            requireLedger: definition.RequiresWorkflowEnvelope,
            rejectMissingEnvelope: definition.RequiresWorkflowEnvelope);

        // The item was already checked out, so it must be finalized here before returning, or it
        // would stay claimed.
        if (!preparation.Success)
        {
            var error = preparation.ErrorMessage ?? "Linked workflow item is not claimable.";
            // Envelope-required queues dead-letter the rejected item. Other queues only abort the
            // checkout.
            FinalizeRejectedCheckout(queueRepo, queueName, checkoutId, queueItem, definition.RequiresWorkflowEnvelope, error);
            PublishWorkerItemFailed(queueName, checkoutId, taskId: null, workerIndex: null, ScriptTaskStatus.Failed, error);

            log.Log("ERROR", $"[Workers] RunOne: blocked item {checkoutId} from '{queueName}': {error}");
            return new WorkerRunOneResult
            {
                QueueName = queueName,
                WorkflowRunId = workflowRunId,
                Empty = false,
                Started = false,
                QueueItemId = checkoutId,
                Message = error
            };
        }

        // Browserless runs keep the empty tab id. The WorkerContext then carries an empty TabId,
        // the result reports null, and CloseWorkerTabsAsync skips it.
        var tabId = string.Empty;
        if (definition.RequiresBrowser)
        {
            try
            {
                // This blocks for up to 30 seconds, with no cancellation token. A tab that
                // finishes after the timeout is closed by the late-cleanup continuation.
                var tabInfo = CreateWorkerTabWithTimeout(
                    ctx.TabManager,
                    $"RunOne: {queueName}",
                    TabOrigin.User,
                    CancellationToken.None);
                tabId = tabInfo.Id;
                log.Log("INFO", $"[Workers] RunOne: created worker tab {tabId} for '{queueName}'");
            }
            catch (Exception tabEx)
            {
                var error = $"Failed to create RunOne worker tab: {tabEx.Message}";
                // Only the queue checkout is aborted here. No ledger reconciliation runs, since no
                // task was registered yet.
                AbortCheckoutIfStillOpen(queueRepo, checkoutId, error);
                PublishWorkerItemFailed(queueName, checkoutId, taskId: null, workerIndex: null, ScriptTaskStatus.Failed, error);
                log.Log("ERROR", $"[Workers] RunOne: failed item {checkoutId} from '{queueName}' before script start: {error}");
                return new WorkerRunOneResult
                {
                    QueueName = queueName,
                    WorkflowRunId = workflowRunId,
                    Empty = false,
                    Started = false,
                    QueueItemId = checkoutId,
                    Message = error
                };
            }
        }
        else
        {
            log.Log("INFO", $"[Workers] RunOne: '{queueName}' is browserless; no worker tab was created.");
        }

        // Unlike pools, which preprocess once in Start, RunOne preprocesses the script on every
        // call, so edits to the script apply to the next RunOne.
        var scriptFile = new ScriptFile(scriptPath);
        var preprocessed = new ScriptPreprocessor().Process(scriptFile, ws);

        // This is the dictionary shape a script sees as its item, with the checkout id as "id".
        var item = QueueItemToDict(checkoutId, queueItem);

        // The context is registered under the task id below. Scripts and status counters find the
        // current item through this mapping.
        var workerCtx = new WorkerContext
        {
            Item = item,
            QueueItemId = checkoutId,
            QueueItemJsonData = queueItem.JsonData,
            TabId = tabId,
            QueueName = queueName
        };

        // The timeout source starts counting as soon as it is created, that is, before the script
        // is launched. Preparation time and background task startup therefore count against it.
        var timeoutCts = preprocessed.TimeoutMs.HasValue
            ? new CancellationTokenSource(preprocessed.TimeoutMs.Value)
            : null;

        // The task's token trips on timeout or on an explicit stop through the task manager. It is
        // not linked to _globalCts, so stopping all pools reaches RunOne only through Stop's
        // explicit task loop.
        var taskCts = timeoutCts is not null
            ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token)
            : new CancellationTokenSource();

        // The task is registered before the background launch so that its id is available for the
        // result, the worker context, _activeRunOnes and the scoped completion key.
        var scriptTask = taskManager.RegisterExternalTask(
            $"RunOne: {queueName} (item {checkoutId})",
            taskCts,
            ScriptTaskOrigin.System);
        scriptTask.QueueName = queueName;
        scriptTask.QueueItemKey = checkoutId;
        scriptTask.ScriptPath = scriptPath;
        // The language detected here is also used to pick the engine in the background task.
        scriptTask.Language = _engineRegistry.DetectLanguage(scriptPath);
        scriptTask.Attempt = queueItem.Attempts;
        scriptTask.TimeoutMs = preprocessed.TimeoutMs;
        // This runs after Attempt is set from the queue item, so when a ledger item exists its
        // AttemptCount replaces the queue's attempt count.
        ApplyWorkflowContext(scriptTask, preparation);

        SetWorkerContext(scriptTask.Id, workerCtx);

        // Track in _activeRunOnes so Stop(queueName) can cancel it
        var runOneState = new ActiveRunOne
        {
            QueueName = queueName,
            WorkflowRunId = workflowRunId,
            ScriptPath = scriptPath,
            CheckoutId = checkoutId,
            TabId = tabId,
            TaskId = scriptTask.Id,
            Cts = taskCts,
        };
        // The entry is added before launch so that Stop and StopRunOne can find the task, and so
        // that EndPoolStartup and Stop see the run-one as active when deciding whether to release
        // _globalCts.
        _activeRunOnes[scriptTask.Id] = runOneState;

        TaskCompletionSource<WorkerRunOneCompletion>? scopedCompletion = null;
        // Only exact workflow-run calls get a completion source. WaitForRunOneCompletionAsync
        // throws for any other task id.
        if (workflowRunId is not null)
        {
            // RunContinuationsAsynchronously keeps an awaiting caller's continuation from running
            // inline inside the background task's finally block.
            scopedCompletion = new TaskCompletionSource<WorkerRunOneCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _scopedRunOneCompletions[scriptTask.Id] = scopedCompletion;
        }

        // The started event is published before the script launches. Every path inside the
        // background task then publishes exactly one completed or failed event for this checkout.
        PublishWorkerItemStarted(queueName, checkoutId, scriptTask.Id, workerIndex: null);
        log.Log("INFO", $"[Workers] RunOne: processing item {checkoutId} from '{queueName}'");

        // Launch in background — do not await; caller gets control back immediately
        int debugPort = 0;
        // The port is chosen on the caller's thread, before launch. The engine is created with it,
        // and the DevTools launcher connects to it.
        if (debug)
        {
            debugPort = ChromeDevToolsLauncher.FindFreePort();
        }

        // This is fire-and-forget. Every exception is caught inside the task, and the finally
        // block always releases the worker context, the run-one entry, the engine, the token
        // sources and the tab.
        _ = Task.Run(async () =>
        {
            IScriptEngine? engine = null;
            // The default is "failed", so the generic exception path reports failed without
            // setting it. Only the success and cancellation paths overwrite it.
            string outcomeStatus = "failed";
            string? outcomeError = null;
            try
            {
                // The script gets its own context carrying the task id and the cancellation token,
                // separate from the context used for dequeuing.
                var scriptCtx = contextFactory.Create();
                scriptCtx.TaskId = scriptTask.Id;
                scriptCtx.Origin = scriptTask.Origin;
                scriptCtx.CancellationToken = taskCts.Token;

                // With no timeout directive, the engine gets 365 days as its timeout, and only an
                // explicit stop ends the script.
                var effectiveTimeout = preprocessed.TimeoutMs.HasValue
                    ? TimeSpan.FromMilliseconds(preprocessed.TimeoutMs.Value)
                    : TimeSpan.FromDays(365);

                var language = _engineRegistry.DetectLanguage(scriptPath);
                engine = _engineRegistry.Create(language, scriptCtx, effectiveTimeout,
                    taskCts.Token, debugPort);
                scriptTask.Engine = engine;

                // The engine is recorded on the tracking entry only if the entry still exists.
                if (_activeRunOnes.TryGetValue(scriptTask.Id, out var runOneInfo))
                    runOneInfo.Engine = engine;

                // ClearScript engines are given the script path so they can resolve relative paths
                // from the script file.
                if (engine is ClearScriptEngine clearScriptEngine)
                    clearScriptEngine.SetScriptPath(scriptPath);

                // The DevTools launch is fire-and-forget alongside execution. Its messages go to
                // the worker log.
                if (debug)
                {
                    log.Log("INFO", $"[Workers] Launching DevTools (port {debugPort})...");
                    _ = Task.Run(() => ChromeDevToolsLauncher.LaunchAsync(debugPort, msg => log.Log("INFO", $"[Workers] {msg}")));
                }

                // Task.Run's token only prevents the start if it is already cancelled. The engine
                // itself stops a running script through the token it was created with.
                var result = await Task.Run(
                    () => engine.ExecuteAsync(preprocessed.CombinedSource),
                    taskCts.Token);

                // A script that returns after cancellation is treated as cancelled or timed out,
                // even if it reported success.
                if (taskCts.IsCancellationRequested)
                {
                    // A timeout is distinguished from a stop by the timeout source's own state.
                    // For example, with @timeout 5000, the timeoutCts trips after 5 s and the item
                    // is reported as failed rather than cancelled.
                    var wasTimeout = timeoutCts?.IsCancellationRequested ?? false;
                    var status = wasTimeout ? ScriptTaskStatus.Failed : ScriptTaskStatus.Cancelled;
                    var error = wasTimeout
                        ? $"RunOne timed out after {preprocessed.TimeoutMs} ms"
                        : "RunOne cancelled";
                    taskManager.CompleteExternalTask(scriptTask.Id, status, error);
                    outcomeStatus = wasTimeout ? "failed" : "cancelled";
                    outcomeError = error;
                    // The last argument is cancelled: true for a stop and false for a timeout, so
                    // a stop reconciles the ledger even when the checkout was already finalized.
                    AbortLinkedQueueWork(
                        workflowLedger,
                        queueRepo,
                        queueName,
                        checkoutId,
                        preparation,
                        scriptTask.Id,
                        error,
                        !wasTimeout);
                    PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex: null, status, error);
                    log.Log(wasTimeout ? "ERROR" : "WARN", $"[Workers] RunOne: {error} for item {checkoutId}");
                }
                else if (result.Success)
                {
                    // A successful script is trusted to have finalized its own checkout. Nothing
                    // here acknowledges or completes the queue item.
                    outcomeStatus = "completed";
                    taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Completed, returnValues: result.ReturnValues);
                    PublishWorkerItemCompleted(queueName, checkoutId, scriptTask.Id, workerIndex: null);
                    log.Log("INFO", $"[Workers] RunOne: completed item {checkoutId}");
                }
                else
                {
                    // The failed-script path aborts the checkout with the script's error as the
                    // reason and reconciles the ledger as a failure, not a cancellation.
                    taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Failed, result.Error);
                    outcomeError = result.Error;
                    AbortLinkedQueueWork(
                        workflowLedger,
                        queueRepo,
                        queueName,
                        checkoutId,
                        preparation,
                        scriptTask.Id,
                        $"RunOne failed: {result.Error}",
                        cancelled: false);
                    PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex: null, ScriptTaskStatus.Failed, result.Error);
                    log.Log("ERROR", $"[Workers] RunOne: failed item {checkoutId}: {result.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                // An exception-driven cancellation gets the same timeout-versus-stop
                // classification as the IsCancellationRequested branch above.
                var wasTimeout = timeoutCts?.IsCancellationRequested ?? false;
                var status = wasTimeout ? ScriptTaskStatus.Failed : ScriptTaskStatus.Cancelled;
                var error = wasTimeout
                    ? $"RunOne timed out after {preprocessed.TimeoutMs} ms"
                    : "RunOne cancelled";
                taskManager.CompleteExternalTask(scriptTask.Id, status, error);
                outcomeStatus = wasTimeout ? "failed" : "cancelled";
                outcomeError = error;
                AbortLinkedQueueWork(
                    workflowLedger,
                    queueRepo,
                    queueName,
                    checkoutId,
                    preparation,
                    scriptTask.Id,
                    error,
                    !wasTimeout);
                PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex: null, status, error);
                log.Log(wasTimeout ? "ERROR" : "WARN", $"[Workers] RunOne: {error} for item {checkoutId}");
            }
            catch (Exception ex)
            {
                // Any other exception, including one from engine creation, fails the task.
                // outcomeStatus stays at its default "failed".
                taskManager.CompleteExternalTask(scriptTask.Id, ScriptTaskStatus.Failed, ex.Message);
                outcomeError = ex.Message;
                AbortLinkedQueueWork(
                    workflowLedger,
                    queueRepo,
                    queueName,
                    checkoutId,
                    preparation,
                    scriptTask.Id,
                    $"RunOne exception: {ex.Message}",
                    cancelled: false);
                PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex: null, ScriptTaskStatus.Failed, ex.Message);
                log.Log("ERROR", $"[Workers] RunOne: exception for item {checkoutId}: {ex.Message}");
            }
            finally
            {
                // The worker context is removed before the run-one entry, and the engine is
                // detached from the task before disposal, so nothing reaches a disposed engine
                // through the task.
                RemoveWorkerContext(scriptTask.Id);
                _activeRunOnes.TryRemove(scriptTask.Id, out _);
                scriptTask.Engine = null;
                engine?.Dispose();
                taskCts.Dispose();
                timeoutCts?.Dispose();
                // The tab close is not awaited. An empty tab id from a browserless run is filtered
                // out inside CloseWorkerTabsAsync.
                _ = CloseWorkerTabsAsync([tabId]);
                // TrySetResult runs last, so a waiter resumes only after every cleanup step above
                // has been issued.
                scopedCompletion?.TrySetResult(new WorkerRunOneCompletion(
                    scriptTask.Id,
                    queueName,
                    workflowRunId,
                    outcomeStatus,
                    outcomeError,
                    DateTimeOffset.UtcNow));
            }
        });

        // WorkflowItemId and WorkflowStage prefer the prepared ledger item and fall back to the
        // original, matching ApplyWorkflowContext.
        return new WorkerRunOneResult
        {
            QueueName = queueName,
            WorkflowRunId = workflowRunId,
            Empty = false,
            Started = true,
            QueueItemId = checkoutId,
            WorkflowItemId = preparation.PreparedItem?.Id ?? preparation.OriginalItem?.Id,
            WorkflowStage = preparation.PreparedItem?.Stage ?? preparation.OriginalItem?.Stage,
            TaskId = scriptTask.Id,
            TabId = string.IsNullOrWhiteSpace(tabId) ? null : tabId,
            ScriptPath = scriptPath,
            Message = $"Processing item {checkoutId} from '{queueName}'"
        };
    }

    /// <summary>
    /// This must be called with the TaskId from RunOneForWorkflowRunDetailed. The entry is removed
    /// whether the wait completes, is cancelled or throws, so a second wait on the same id throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<WorkerRunOneCompletion> WaitForRunOneCompletionAsync(
        string taskId,
        CancellationToken cancellationToken = default)
    {
        if (!_scopedRunOneCompletions.TryGetValue(taskId, out var completion))
            throw new InvalidOperationException($"Scoped RunOne task '{taskId}' was not found.");

        try
        {
            // Cancelling the wait does not stop the RunOne itself. It only stops waiting, and the
            // entry is still removed.
            return await completion.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            _scopedRunOneCompletions.TryRemove(taskId, out _);
        }
    }

    /// <summary>
    /// Only tasks started by RunOne are accepted here. Pool tasks and unknown ids return false
    /// without touching the task manager.
    /// </summary>
    public bool StopRunOne(string taskId)
    {
        if (!_activeRunOnes.ContainsKey(taskId)) return false;
        return taskManager.Stop(taskId);
    }

    /// <summary>
    /// This starts one or more pools in four ordered phases: validation, script preprocessing, tab
    /// creation, and then registration and loop launch. Every script is preprocessed before any tab
    /// opens, so a bad script fails without leaving tabs behind. Any exception or cancellation
    /// rolls back the new pools and tabs, completes the startup task as Failed or Cancelled, and
    /// rethrows. EndPoolStartup always runs, so the startup counter cannot be left raised.
    /// </summary>
    public void Start(WorkerStartConfig config, ScriptTaskOrigin origin = ScriptTaskOrigin.System)
    {
        ArgumentNullException.ThrowIfNull(config);

        // An empty worker list is rejected before any startup task is registered or the lifetime
        // source is touched.
        if (config.Workers.Count == 0)
            throw new ArgumentException("At least one worker definition is required.");

        // Blank queue names are dropped only from the task description. They are still validated
        // and started below.
        var queueNames = config.Workers
            .Select(worker => worker.QueueName)
            .Where(queue => !string.IsNullOrWhiteSpace(queue))
            .ToArray();

        // Stopping this startup task through the task manager cancels startupCts. The
        // preprocessing and tab loops check it, and tab creation waits on it, so the startup
        // aborts and rolls back.
        using var startupCts = new CancellationTokenSource();
        var startupTask = taskManager.RegisterExternalTask(
            "Worker pool startup: " + string.Join(", ", queueNames),
            startupCts,
            origin);
        // Only a single-queue startup is tagged with its queue, because a task carries one
        // QueueName.
        if (queueNames.Length == 1)
            startupTask.QueueName = queueNames[0];
        var startupStopwatch = Stopwatch.StartNew();

        // These track what has been built so far. Rollback closes allTabIds and cancels the loops
        // of newPools, whichever phase failed.
        var allTabIds = new List<string>();
        var newPools = new List<WorkerPool>();
        bool poolsRegistered = false;
        // Bumping the startup counter before validation keeps a concurrent Stop from disposing the
        // shared lifetime source while this call is still able to link worker tokens to it.
        var startupLifetimeCts = BeginPoolStartup();

        try
        {
            LogWorkerStartup(startupTask.Id, startupStopwatch,
                "validate", $"Validating {config.Workers.Count} queue definition(s).");

            foreach (var worker in config.Workers)
            {
                // The duplicate check is ordinal, so queue names differing only in case are
                // treated as distinct pools here.
                if (_pools.Any(pool => string.Equals(
                        pool.Config.QueueName,
                        worker.QueueName,
                        StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException(
                        $"Workers for queue '{worker.QueueName}' are already running. Call stop('{worker.QueueName}') first.");
                }
            }

            // Clearing tabs while other pools run would close their worker tabs, so it is refused.
            // StartPool only requests it when no pools exist.
            if (config.ClearTabs && _pools.Count > 0)
                throw new InvalidOperationException(
                    "Cannot clear browser tabs while worker pools are running.");

            if (_workspace is null)
                throw new InvalidOperationException("g.workers requires an open workspace");

            var ws = _workspace;
            // Starting any pool clears a previous Pause for every pool, since the flag is shared.
            _paused = false;

            var ctx = contextFactory.Create();

            if (config.ClearTabs)
            {
                LogWorkerStartup(startupTask.Id, startupStopwatch,
                    "clear_tabs", "Closing existing browser tabs.");
                ctx.TabManager.CloseAllTabsNoCreate();
            }

            // Preprocess scripts once (before creating any tabs — fail fast on errors)
            var preprocessor = new ScriptPreprocessor();
            // Each worker's definition is resolved to find its BasePath. A worker with no
            // definition resolves its script against the workspace default, and the attempted path
            // in the message uses the root.
            foreach (var worker in config.Workers)
            {
                startupCts.Token.ThrowIfCancellationRequested();
                LogWorkerStartup(startupTask.Id, startupStopwatch,
                    "preprocess", $"Resolving and preprocessing '{worker.QueueName}'.");
                var definition = ResolvePoolDefinition(worker.QueueName);
                var resolvedPath = ws.ResolveScriptPath(worker.ScriptPath, definition?.BasePath);
                if (resolvedPath is null)
                {
                    var attemptedPath = Path.GetFullPath(Path.Combine(definition?.BasePath ?? ws.RootPath, worker.ScriptPath));
                    throw new FileNotFoundException(
                        $"Worker script not found: '{worker.ScriptPath}'. Tried: {attemptedPath}");
                }
                var scriptFile = new ScriptFile(resolvedPath);

                // The preprocessed source and timeout are stored on the worker config, so every
                // item a pool processes reuses this single preprocessing result.
                var preprocessed = preprocessor.Process(scriptFile, ws);
                worker.PreprocessedSource = preprocessed.CombinedSource;
                worker.TimeoutMs = preprocessed.TimeoutMs;
            }

            // Phase 3: prepare worker pools. Browser-bound pools create one tab per
            // worker; browserless pools intentionally create none.
            foreach (var worker in config.Workers)
            {
                // A pool is built but not yet registered. Until _pools.AddRange runs, rollback
                // only needs to cancel and close, not unregister.
                var pool = new WorkerPool
                {
                    Config = worker,
                    Origin = origin,
                    TabIds = []
                };

                // Browserless pools get one empty placeholder per worker, so TabIds[i] in the
                // launch loop stays valid. CloseWorkerTabsAsync skips the blanks.
                if (!worker.RequiresBrowser)
                {
                    for (int i = 0; i < worker.Concurrency; i++)
                        pool.TabIds.Add(string.Empty);

                    LogWorkerStartup(startupTask.Id, startupStopwatch,
                        "browser_skipped",
                        $"'{worker.QueueName}' is browserless; creating {worker.Concurrency} worker loop(s) without tabs.");
                    newPools.Add(pool);
                    continue;
                }

                // Automation-origin pools label their tabs as script tabs; every other origin
                // labels them as user tabs.
                var tabOrigin = origin == ScriptTaskOrigin.Automation
                    ? TabOrigin.Script
                    : TabOrigin.User;

                // Tabs are created one at a time, and each waits up to 30 seconds. For example,
                // concurrency 3 may block startup for up to 90 seconds.
                for (int i = 0; i < worker.Concurrency; i++)
                {
                    startupCts.Token.ThrowIfCancellationRequested();
                    LogWorkerStartup(startupTask.Id, startupStopwatch,
                        "creating_tab", $"Creating browser tab {i + 1}/{worker.Concurrency} for '{worker.QueueName}'.");
                    var tabInfo = CreateWorkerTabWithTimeout(
                        ctx.TabManager,
                        $"Worker: {worker.QueueName} #{i + 1}",
                        tabOrigin,
                        startupCts.Token);
                    // A tab is recorded in allTabIds the moment it exists, so a failure on a later
                    // tab still closes the earlier ones.
                    pool.TabIds.Add(tabInfo.Id);
                    allTabIds.Add(tabInfo.Id);
                    LogWorkerStartup(startupTask.Id, startupStopwatch,
                        "tab_ready", $"Browser tab {i + 1}/{worker.Concurrency} for '{worker.QueueName}' is ready ({tabInfo.Id}).");
                }

                newPools.Add(pool);
            }

            // Layout applies only to newly created tabs. Existing browser-bound pools
            // keep their current window arrangement.
            if (allTabIds.Count > 0 && !string.IsNullOrEmpty(config.Layout) && ctx.Layout is not null)
            {
                // A layout is applied only to the tabs created in this call, and only when a
                // layout service exists.
                LogWorkerStartup(startupTask.Id, startupStopwatch,
                    "applying_layout", $"Applying '{config.Layout}' layout to {allTabIds.Count} new browser tab(s).");
                // The layout calls are marshalled through the dispatcher. An unrecognised layout
                // name matches no case and does nothing.
                dispatcher.Invoke(() =>
                {
                    switch (config.Layout.ToLowerInvariant())
                    {
                        case "horizontal":
                            ctx.Layout.ApplyHorizontalLayout(allTabIds.Count);
                            break;
                        case "vertical":
                            ctx.Layout.ApplyVerticalLayout(allTabIds.Count);
                            break;
                        case "quad":
                            ctx.Layout.ApplyQuadLayout();
                            break;
                    }
                });
            }

            // Pools are registered only after every tab exists. From here on, rollback must remove
            // them from _pools, which poolsRegistered records.
            _pools.AddRange(newPools);
            poolsRegistered = true;

            int loopCount = config.Workers.Sum(worker => worker.Concurrency);
            LogWorkerStartup(startupTask.Id, startupStopwatch,
                "launching_loops", $"Launching {loopCount} worker loop(s) across {config.Workers.Count} queue(s).");

            // Phase 4: launch worker loops with stagger
            foreach (var pool in newPools)
            {
                // The throttle is converted to a minimum per-loop cycle time. For example, 30
                // requests per minute gives 60000 / 30 = 2000 ms between dequeues on each loop.
                var intervalMs = 60000.0 / pool.Config.ThrottleRequestsPerMinute;

                for (int i = 0; i < pool.Config.Concurrency; i++)
                {
                    var workerIndex = i;
                    var tabId = pool.TabIds[i];
                    // Loops are spread evenly across one interval. With a 2000 ms interval and
                    // concurrency 4, the first dequeues are delayed by 0, 500, 1000 and 1500 ms.
                    var staggerMs = (int)(i * (intervalMs / pool.Config.Concurrency));

                    // Each worker token is linked to the shared lifetime, so cancelling _globalCts
                    // stops every loop, while StopPoolAsync can still cancel one pool on its own.
                    var workerCts = CancellationTokenSource.CreateLinkedTokenSource(startupLifetimeCts.Token);
                    pool.WorkerCts.Add(workerCts);
                    // The active count is raised before the loop starts. The loop always
                    // decrements it on exit, including when cancelled during the stagger.
                    pool.ActiveCount++;

                    // The loop runs synchronously until its first await. For a zero stagger, that
                    // includes the first dequeue attempt.
                    pool.WorkerTasks.Add(RunWorkerLoop(
                        pool, workerIndex, tabId, (int)intervalMs, staggerMs, workerCts.Token));
                }

                // One started event is published per pool, after all of its loops are launched.
                operationalEvents?.Publish(new WorkerPoolStartedEvent(
                    DateTimeOffset.UtcNow,
                    pool.Config.QueueName,
                    pool.Config.ScriptPath,
                    pool.Config.Concurrency));
            }

            LogWorkerStartup(startupTask.Id, startupStopwatch,
                "completed",
                $"Started {loopCount} worker loop(s); {allTabIds.Count} browser tab(s) created.");
            // The startup task completes once the loops are launched, not when any item is
            // processed.
            taskManager.CompleteExternalTask(startupTask.Id, ScriptTaskStatus.Completed);
        }
        catch (OperationCanceledException ex)
        {
            // Rollback removes registered pools synchronously, then cancels loops and closes tabs
            // in the background before the exception is rethrown.
            RollBackWorkerStartup(newPools, allTabIds, poolsRegistered);
            LogWorkerStartup(startupTask.Id, startupStopwatch, "cancelled", ex.Message, "WARN");
            taskManager.CompleteExternalTask(
                startupTask.Id,
                ScriptTaskStatus.Cancelled,
                errorMessage: ex.Message);
            // The original OperationCanceledException is rethrown to the caller after rollback.
            throw;
        }
        catch (Exception ex)
        {
            RollBackWorkerStartup(newPools, allTabIds, poolsRegistered);
            LogWorkerStartup(startupTask.Id, startupStopwatch, "failed", ex.Message, "ERROR");
            taskManager.CompleteExternalTask(
                startupTask.Id,
                ScriptTaskStatus.Failed,
                errorMessage: ex.Message);
            throw;
        }
        finally
        {
            // The counter is decremented whether startup succeeded or failed. This may release the
            // lifetime source if rollback left nothing running.
            EndPoolStartup();
        }
    }

    /// <summary>
    /// This returns the current lifetime source, creating it if absent. Concurrent startups share
    /// one instance, and the raised counter keeps it from being released.
    /// </summary>
    private CancellationTokenSource BeginPoolStartup()
    {
        lock (_poolLifecycleSync)
        {
            _globalCts ??= new CancellationTokenSource();
            _poolStartupsInProgress++;
            return _globalCts;
        }
    }

    /// <summary>
    /// The release is decided under the lock, but the cancel and dispose happen outside it and
    /// asynchronously.
    /// </summary>
    private void EndPoolStartup()
    {
        CancellationTokenSource? ownerLifetime = null;
        lock (_poolLifecycleSync)
        {
            _poolStartupsInProgress--;
            // The lifetime is released only when this was the last startup and no pools or
            // run-ones remain, as after a failed first startup.
            if (_poolStartupsInProgress == 0 && _pools.Count == 0 && _activeRunOnes.IsEmpty)
            {
                ownerLifetime = _globalCts;
                _globalCts = null;
            }
        }

        if (ownerLifetime is not null)
            _ = CancelAndDisposeAsync(ownerLifetime);
    }

    /// <summary>
    /// This waits synchronously for an asynchronous tab creation, bounded by
    /// WorkerTabStartupTimeout and the caller's token. It throws TimeoutException or
    /// OperationCanceledException on expiry, or the creation's own exception.
    /// </summary>
    private BrowserTabInfo CreateWorkerTabWithTimeout(
        IBrowserTabManager tabManager,
        string name,
        TabOrigin origin,
        CancellationToken cancellationToken)
    {
        var creationTask = tabManager.CreateTabAsync(name, origin);
        try
        {
            // The bridge call itself is not cancelled. WaitAsync only stops waiting for it.
            return creationTask
                .WaitAsync(WorkerTabStartupTimeout, cancellationToken)
                .GetAwaiter()
                .GetResult();
        }
        catch
        {
            // If creation already faulted or finished, there is nothing left to clean up. Only a
            // still-pending creation gets a continuation.
            if (!creationTask.IsCompleted)
            {
                // Timeout/cancellation cannot safely terminate the browser bridge's
                // in-flight createTab call. If it completes later, dispose its tab.
                ScheduleLateWorkerTabCleanup(creationTask);
            }
            // The original exception is rethrown, so startup rollback or RunOne's tab handler
            // reports it.
            throw;
        }
    }

    private void ScheduleLateWorkerTabCleanup(Task<BrowserTabInfo> creationTask)
    {
        // OnlyOnRanToCompletion skips faulted or cancelled creations, which leave no tab. Unwrap
        // flattens the Task<Task> that ContinueWith returns around the async close.
        _ = creationTask.ContinueWith(
                completed => CloseWorkerTabsAsync([completed.Result.Id]),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default)
            .Unwrap();
    }

    /// <summary>
    /// The synchronous part only unregisters pools, so a retry of Start for the same queue is not
    /// blocked by the duplicate check. Stopping loops and closing tabs is left to the background
    /// part.
    /// </summary>
    private void RollBackWorkerStartup(
        IReadOnlyCollection<WorkerPool> newPools,
        IReadOnlyCollection<string> createdTabIds,
        bool poolsRegistered)
    {
        if (poolsRegistered)
        {
            foreach (var pool in newPools)
                _pools.Remove(pool);
        }

        _ = RollBackWorkerStartupAsync(newPools, createdTabIds);
    }

    /// <summary>
    /// Loops are cancelled first and awaited before their token sources are disposed, so no running
    /// loop observes a disposed source. Tabs are closed only afterwards.
    /// </summary>
    private async Task RollBackWorkerStartupAsync(
        IReadOnlyCollection<WorkerPool> newPools,
        IReadOnlyCollection<string> createdTabIds)
    {
        // The token sources are cancelled sequentially. CancelWithoutThrowingAsync tolerates ones
        // already disposed by another shutdown path.
        foreach (var workerCts in newPools.SelectMany(pool => pool.WorkerCts))
            await CancelWithoutThrowingAsync(workerCts).ConfigureAwait(false);

        try
        {
            await Task.WhenAll(newPools.SelectMany(pool => pool.WorkerTasks)).ConfigureAwait(false);
        }
        catch
        {
            // Startup already reports the original failure; worker-loop errors are logged.
        }
        finally
        {
            foreach (var workerCts in newPools.SelectMany(pool => pool.WorkerCts))
                workerCts.Dispose();
        }

        // This also closes tabs of pools that never reached registration, because createdTabIds is
        // collected per tab.
        await CloseWorkerTabsAsync(createdTabIds).ConfigureAwait(false);
    }

    private void LogWorkerStartup(
        string taskId,
        Stopwatch stopwatch,
        string phase,
        string message,
        string level = "INFO")
    {
        // The elapsed milliseconds since startup began are prefixed, so the slow phase of a
        // startup, such as tab creation, stands out in the log. The task id is also passed to tie
        // the lines to the startup task.
        log.Log(level, $"[Workers][Startup {taskId}][{phase}] +{stopwatch.ElapsedMilliseconds}ms {message}", taskId);
    }

    /// <summary>
    /// A null name stops everything. A name stops only the RunOne tasks and pools whose queue
    /// matches exactly.
    /// </summary>
    public void Stop(string? queueName = null)
    {
        // Cancel matching RunOne tasks
        var runOneToStop = queueName is null
            ? _activeRunOnes.Values.ToList()
            : _activeRunOnes.Values.Where(r => r.QueueName == queueName).ToList();
        // RunOne tasks are stopped through the task manager, which cancels their taskCts. Their
        // entries leave _activeRunOnes later, in each task's finally block.
        foreach (var ro in runOneToStop)
        {
            log.Log("INFO", $"[Workers] Stopping RunOne for queue: {ro.QueueName}");
            taskManager.Stop(ro.TaskId);
        }

        var toStop = queueName is null
            ? _pools.ToList()
            : _pools.Where(p => p.Config.QueueName == queueName).ToList();

        // Each pool is removed synchronously before its asynchronous stop begins, so GetStatus and
        // the duplicate check in Start stop seeing it immediately.
        foreach (var pool in toStop)
        {
            _pools.Remove(pool);
            log.Log("INFO", $"[Workers] Stop requested for queue: {pool.Config.QueueName}");
            _ = StopPoolAsync(pool);
        }

        // The lifetime is considered for release on a full stop, or when a named stop left nothing
        // running. Run-ones just asked to stop still count until their finally block runs.
        if (queueName is null || (_pools.Count == 0 && _activeRunOnes.IsEmpty))
        {
            CancellationTokenSource? ownerLifetime = null;
            lock (_poolLifecycleSync)
            {
                // The conditions are re-checked under the lock, so a concurrent Start that has
                // called BeginPoolStartup keeps the source alive.
                if (_pools.Count == 0 && _activeRunOnes.IsEmpty && _poolStartupsInProgress == 0)
                {
                    ownerLifetime = _globalCts;
                    _globalCts = null;
                }
            }

            if (ownerLifetime is not null)
                _ = CancelAndDisposeAsync(ownerLifetime);
        }
    }

    /// <summary>
    /// Cancellation of every worker starts first, then the queue's running tasks are stopped. The
    /// method waits for the loops, disposes their token sources, closes the pool's tabs, and
    /// publishes the stopped event. When nothing else runs, it makes sure a browser tab remains.
    /// </summary>
    private async Task StopPoolAsync(WorkerPool pool)
    {
        var cancelTasks = pool.WorkerCts.Select(CancelWithoutThrowingAsync).ToArray();
        // This stops every running task tagged with the queue, including RunOne tasks for it, so
        // in-flight scripts end promptly rather than only after the loop notices its token.
        StopRunningTasksForQueue(pool.Config.QueueName);

        try
        {
            await Task.WhenAll(cancelTasks).ConfigureAwait(false);
            // Errors from the loops are swallowed, because cancellation surfaces as exceptions
            // here and a stop must not fault.
            await Task.WhenAll(pool.WorkerTasks).ConfigureAwait(false);
        }
        catch
        {
            // Expected when tasks cancel.
        }
        finally
        {
            // The token sources are disposed only after the loops have finished, or after waiting
            // failed.
            foreach (var cts in pool.WorkerCts)
                cts.Dispose();
        }

        await CloseWorkerTabsAsync(pool.TabIds).ConfigureAwait(false);

        operationalEvents?.Publish(new WorkerPoolStoppedEvent(
            DateTimeOffset.UtcNow,
            pool.Config.QueueName));

        log.Log("INFO", $"[Workers] Workers stopped for queue: {pool.Config.QueueName}");

        // Once the last pool and RunOne are gone, one browser tab is kept open so the browser is
        // not left without tabs.
        if (_pools.Count == 0 && _activeRunOnes.IsEmpty)
            await EnsureOneBrowserTabAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// This cancels a source and ignores ObjectDisposedException, so rollback and stop paths can
    /// race over the same source.
    /// </summary>
    private static async Task CancelWithoutThrowingAsync(CancellationTokenSource cts)
    {
        try
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // A previous shutdown path already disposed its CancellationTokenSource.
        }
    }

    /// <summary>
    /// This is used for the shared lifetime source after it has been detached from _globalCts, so
    /// no other code can reach it when it is disposed.
    /// </summary>
    private static async Task CancelAndDisposeAsync(CancellationTokenSource cts)
    {
        try
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            cts.Dispose();
        }
    }

    private async Task CloseWorkerTabsAsync(IEnumerable<string> tabIds)
    {
        // Blank ids (browserless placeholders or an empty RunOne tab id) and duplicates are
        // dropped. When none remain, no context is created and the dispatcher is not invoked.
        var ids = tabIds.Where(tabId => !string.IsNullOrWhiteSpace(tabId)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0)
            return;

        var ctx = contextFactory.Create();
        try
        {
            // The tabs are closed on the dispatcher, one try per tab, so a tab already closed by
            // the user does not stop the remaining closes.
            await dispatcher.InvokeAsync(() =>
            {
                foreach (var tabId in ids)
                {
                    try { ctx.TabManager.CloseTab(tabId); }
                    catch { /* ignore */ }
                }
            }).ConfigureAwait(false);
        }
        catch { /* ignore */ }
    }

    private async Task EnsureOneBrowserTabAsync()
    {
        var ctx = contextFactory.Create();
        try
        {
            await dispatcher.InvokeAsync(() =>
            {
                // The tab creation is started but not awaited inside the dispatcher callback, and
                // its failure is not observed here.
                if (ctx.TabManager.GetAllTabIds().Any() is false)
                    ctx.TabManager.CreateTabAsync(null, TabOrigin.User);
            }).ConfigureAwait(false);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// In-flight scripts keep running. Loops check the flag only before each dequeue, polling every
    /// 500 ms while paused.
    /// </summary>
    public void Pause()
    {
        _paused = true;
        log.Log("INFO", "[Workers] Paused — current items will finish, no new items will be dequeued");
        operationalEvents?.Publish(new WorkerPoolPausedEvent(DateTimeOffset.UtcNow));
    }

    public void Resume()
    {
        _paused = false;
        log.Log("INFO", "[Workers] Resumed");
        operationalEvents?.Publish(new WorkerPoolResumedEvent(DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// This lists one status per registered pool, plus one per queue that has RunOne tasks but no
    /// pool. Queue counts are fetched only on request. Fetching them creates a context and queries
    /// the repository per entry, and any failure leaves Remaining at 0 while RemainingKnown still
    /// reports true.
    /// </summary>
    public List<WorkerPoolStatus> GetStatus(bool includeQueueCounts = false)
    {
        var statuses = _pools.Select(p =>
        {
            var remaining = 0;
            QueueSchedulingStatus? scheduling = null;
            // This is best effort. A missing repository or a thrown exception leaves the counts at
            // zero and the scheduling status null.
            if (includeQueueCounts)
            {
                try
                {
                    var ctx = contextFactory.Create();
                    if (ctx.Queue is not null)
                    {
                        scheduling = ctx.Queue.GetSchedulingStatus(p.Config.QueueName);
                        remaining = scheduling.PendingCount;
                    }
                }
                catch { /* best effort */ }
            }

            // RunOne tasks on a queue that also has a pool are reported inside the pool's entry
            // rather than as a separate one.
            var activeRunOnes = _activeRunOnes.Values.Where(r => r.QueueName == p.Config.QueueName).ToList();
            return new WorkerPoolStatus
            {
                Queue = p.Config.QueueName,
                Script = p.Config.ScriptPath,
                DequeueStrategy = p.Config.DequeueStrategy,
                Concurrency = p.Config.Concurrency,
                ActiveWorkers = p.ActiveCount,
                InFlightItems = CountInFlightItems(p.Config.QueueName),
                Processed = p.ProcessedCount,
                Failed = p.FailedCount,
                Remaining = remaining,
                RemainingKnown = includeQueueCounts,
                EligibleRemaining = scheduling?.EligibleCount ?? remaining,
                HeldItemCount = scheduling?.HeldItemCount ?? 0,
                HeldGroupCount = scheduling?.HeldGroupCount ?? 0,
                NextEligibleAt = scheduling?.NextEligibleAt,
                WaitingReason = scheduling?.Reason,
                Paused = _paused,
                RequiresBrowser = p.Config.RequiresBrowser,
                ActiveRunOneCount = activeRunOnes.Count,
                RunOneTaskId = activeRunOnes.LastOrDefault()?.TaskId
            };
        }).ToList();

        // Include RunOne-only entries for queues that don't have a persistent pool
        var queuesWithPool = statuses.Select(s => s.Queue).ToHashSet();
        // The queue names of pool entries are compared with ordinal equality, so a RunOne queue
        // differing only in case from a pool gets its own entry.
        var runOneOnlyGroups = _activeRunOnes.Values
            .Where(r => !queuesWithPool.Contains(r.QueueName))
            .GroupBy(r => r.QueueName);

        foreach (var group in runOneOnlyGroups)
        {
            var remaining = 0;
            QueueSchedulingStatus? scheduling = null;
            if (includeQueueCounts)
            {
                try
                {
                    var ctx = contextFactory.Create();
                    if (ctx.Queue is not null)
                    {
                        scheduling = ctx.Queue.GetSchedulingStatus(group.Key);
                        remaining = scheduling.PendingCount;
                    }
                }
                catch { /* best effort */ }
            }

            // The script path is taken from one of the group's RunOne entries, and the definition
            // supplies the remaining settings.
            var last = group.Last();
            var definition = ResolvePoolDefinition(group.Key);
            // Without a definition, a RunOne-only entry reports concurrency 1 and browser-bound,
            // and it is never shown as paused.
            statuses.Add(new WorkerPoolStatus
            {
                Queue = group.Key,
                Script = last.ScriptPath,
                DequeueStrategy = definition?.Dequeue,
                Concurrency = definition?.Concurrency ?? 1,
                ActiveWorkers = 0,
                InFlightItems = CountInFlightItems(group.Key),
                Remaining = remaining,
                RemainingKnown = includeQueueCounts,
                EligibleRemaining = scheduling?.EligibleCount ?? remaining,
                HeldItemCount = scheduling?.HeldItemCount ?? 0,
                HeldGroupCount = scheduling?.HeldGroupCount ?? 0,
                NextEligibleAt = scheduling?.NextEligibleAt,
                WaitingReason = scheduling?.Reason,
                Paused = false,
                RequiresBrowser = definition?.RequiresBrowser ?? true,
                ActiveRunOneCount = group.Count(),
                RunOneTaskId = last.TaskId
            });
        }

        return statuses;
    }

    /// <summary>
    /// This counts worker contexts, so both pool and RunOne items in progress are included. Queue
    /// names are compared case-insensitively.
    /// </summary>
    private int CountInFlightItems(string queueName) =>
        _workerContexts.Values.Count(context =>
            string.Equals(context.QueueName, queueName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any failure, or a missing repository, reports 0, which cannot be told apart from an empty
    /// queue.
    /// </summary>
    public int GetQueueCount(string name)
    {
        try
        {
            var ctx = contextFactory.Create();
            return ctx.Queue?.Count(name) ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Discovery can add workflow definitions to the cache as a side effect.
    /// </summary>
    public WorkerPoolDefinition? GetDefinition(string queueName) =>
        ResolveDefinitions([queueName]).FirstOrDefault();

    /// <summary>
    /// Resolve a queue from global infrastructure or enabled workflow declarations.
    /// </summary>
    public IReadOnlyList<WorkerPoolDefinition> ResolveDefinitions(IEnumerable<string> queueNames)
    {
        // Names are trimmed and de-duplicated case-insensitively, so " Orders" and "orders" count
        // as one request.
        var requested = queueNames
            .Where(queueName => !string.IsNullOrWhiteSpace(queueName))
            .Select(queueName => queueName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0)
            return [];

        // Remove returns true only on the first hit per name. Since Definitions lists global
        // definitions before workflow ones, a global definition shadows a workflow definition with
        // the same queue name.
        var found = Definitions
            .Where(definition => requested.Remove(definition.Queue))
            .ToList();
        // Disk discovery happens only for names missing from both cached layers and only when a
        // workspace is open.
        if (requested.Count == 0 || _workspace is null)
            return found;

        bool discoveredNewDefinition = false;
        foreach (var workflowName in _workspace.GetWorkflowNames())
        {
            // Disabled workflows are never searched, even if their queues.json declares the
            // requested queue.
            if (!_workspace.IsWorkflowEnabled(workflowName))
                continue;

            var workflowPath = Path.Combine(_workspace.WorkflowsPath, workflowName);
            var queuesPath = Path.Combine(workflowPath, "queues.json");
            if (!File.Exists(queuesPath))
                continue;

            // Reading a workflow's file for discovery also registers its strategies when it has
            // valid pools.
            var workflowDefinitions = TryReadWorkerDefinitionsForDiscovery(
                _workspace,
                queuesPath,
                workflowPath,
                workflowName);
            var matchingDefinitions = workflowDefinitions
                .Where(definition => requested.Contains(definition.Queue))
                .ToList();
            if (matchingDefinitions.Count == 0)
                continue;

            // Every pool of a matching workflow is cached, not only the requested one. Queues
            // already cached are skipped case-insensitively, so later lookups for that workflow's
            // other queues hit the cache.
            foreach (var definition in workflowDefinitions)
            {
                if (_workflowDefinitions.Any(existing => string.Equals(
                        existing.Queue,
                        definition.Queue,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _workflowDefinitions.Add(definition);
                discoveredNewDefinition = true;
            }

            // Matched names are removed from the request, so a later workflow declaring the same
            // queue is not matched again. The first enabled workflow in enumeration order wins.
            foreach (var definition in matchingDefinitions)
            {
                found.Add(definition);
                requested.Remove(definition.Queue);
                log.Log("INFO", $"[Workers] Discovered pool definition for queue '{definition.Queue}' in workflow '{workflowName}'");
            }

            // The scan stops as soon as every requested name is found.
            if (requested.Count == 0)
                break;
        }

        // The event is raised only when the workflow cache actually grew, not merely when a match
        // was returned.
        if (discoveredNewDefinition)
            DefinitionsChanged?.Invoke();

        return found;
    }

    // ------------------------------------------------------------------
    // WorkerContext tracking
    // ------------------------------------------------------------------

    public void SetWorkerContext(string taskId, WorkerContext ctx) =>
        _workerContexts[taskId] = ctx;

    /// <summary>
    /// Scripts look up their current queue item by task id. The result is null once the item's
    /// finally block has removed the context.
    /// </summary>
    public WorkerContext? GetWorkerContext(string taskId) =>
        _workerContexts.TryGetValue(taskId, out var ctx) ? ctx : null;

    public void RemoveWorkerContext(string taskId) =>
        _workerContexts.TryRemove(taskId, out _);

    /// <summary>
    /// This ignores the calling thread. It returns the context of the first Running task, in the
    /// order GetTasks yields, that has a worker context, so with several items in flight the result
    /// depends on that order.
    /// </summary>
    public WorkerContext? FindContextForCurrentThread()
    {
        var running = taskManager.GetTasks().Where(t => t.Status == ScriptTaskStatus.Running);
        foreach (var task in running)
        {
            if (_workerContexts.TryGetValue(task.Id, out var ctx))
                return ctx;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Worker loop
    // ------------------------------------------------------------------

    private async Task RunWorkerLoop(
        WorkerPool pool,
        int workerIndex,
        string tabId,
        int intervalMs,
        int staggerMs,
        CancellationToken ct)
    {
        // The repositories are refreshed from a new context on every iteration and cleared at the
        // end of each pass.
        IScriptQueueRepository? queueRepo = null;
        IWorkflowLedgerRepository? workflowLedger = null;
        var queueName = pool.Config.QueueName;
        var workerLabel = $"{queueName}#{workerIndex}";

        // A cancellation during the stagger exits before the main loop, so the decrement and the
        // stop log are done here instead of at the bottom.
        if (staggerMs > 0)
        {
            try { await Task.Delay(staggerMs, ct); }
            catch (OperationCanceledException)
            {
                Interlocked.Decrement(ref pool._activeCount);
                log.Log("INFO", $"[Workers] Worker {workerLabel} stopped");
                return;
            }
        }

        var tabDescription = string.IsNullOrWhiteSpace(tabId)
            ? "browserless"
            : "tab: " + tabId;
        log.Log("INFO", $"[Workers] Worker {workerLabel} started ({tabDescription})");
        // This limits the empty-queue log to once per run of empty polls. It is reset as soon as
        // an item is dequeued.
        bool loggedEmpty = false;

        while (!ct.IsCancellationRequested)
        {
            // Pause is polled every 500 ms. A stop during the wait breaks out, and the check below
            // then leaves the main loop.
            while (_paused && !ct.IsCancellationRequested)
            {
                try { await Task.Delay(500, ct); }
                catch (OperationCanceledException) { break; }
            }

            if (ct.IsCancellationRequested) break;

            // The start of the pass is measured before the dequeue, so the throttle interval
            // covers dequeue, preparation and script time together.
            var startTime = DateTime.UtcNow;
            var dbRetry = false;

            // A failure to create a context, for example while the workspace is changing, is
            // retried after 5 seconds rather than ending the loop.
            try
            {
                var ctx = contextFactory.Create();
                queueRepo = ctx.Queue;
                workflowLedger = ctx.WorkflowLedger;
                // A missing repository waits 5 seconds and retries. The continue inside the try
                // skips the rest of the pass.
                if (queueRepo is null)
                {
                    log.Log("ERROR", $"[Workers] Worker {workerLabel}: No queue repository (workspace closed?)");
                    try { await Task.Delay(5000, ct); continue; }
                    catch (OperationCanceledException) { break; }
                }
            }
            catch
            {
                dbRetry = true;
            }

            if (dbRetry)
            {
                try { await Task.Delay(5000, ct); continue; }
                catch (OperationCanceledException) { break; }
            }

            // The pool's own dequeue strategy is used here, never the exact-run dequeue that
            // RunOne can use.
            var dequeued = queueRepo!.Dequeue(queueName, pool.Config.DequeueStrategy);
            // An empty queue is polled every second, independent of the throttle interval.
            if (dequeued is null)
            {
                if (!loggedEmpty)
                {
                    log.Log("INFO", $"[Workers] Worker {workerLabel}: queue empty, waiting for items...");
                    loggedEmpty = true;
                }
                try { await Task.Delay(1000, ct); continue; }
                catch (OperationCanceledException) { break; }
            }
            loggedEmpty = false;

            var (checkoutId, queueItem) = dequeued.Value;
            var preparation = QueueLedgerConsistencyHelper.PrepareLinkedWorkflowItemForQueueWork(
                workflowLedger,
                queueName,
                checkoutId,
                queueItem.JsonData,
                source: "queue-worker-service",
                eventType: "queue_processing_prepared",
                requireLedger: pool.Config.RequiresWorkflowEnvelope,
                rejectMissingEnvelope: pool.Config.RequiresWorkflowEnvelope);

            // A rejected item counts as a failure, but the loop continues immediately without the
            // throttle delay, since no script ran.
            if (!preparation.Success)
            {
                var error = preparation.ErrorMessage ?? "Linked workflow item is not claimable.";
                FinalizeRejectedCheckout(
                    queueRepo,
                    queueName,
                    checkoutId,
                    queueItem,
                    pool.Config.RequiresWorkflowEnvelope,
                    error);
                Interlocked.Increment(ref pool._failedCount);
                PublishWorkerItemFailed(
                    queueName,
                    checkoutId,
                    taskId: null,
                    workerIndex,
                    ScriptTaskStatus.Failed,
                    error);
                log.Log("ERROR", $"[Workers] Worker {workerLabel}: blocked item {checkoutId}: {error}");
                continue;
            }

            log.Log("INFO", $"[Workers] Worker {workerLabel}: dequeued item {checkoutId}");

            var item = QueueItemToDict(checkoutId, queueItem);

            var workerCtx = new WorkerContext
            {
                Item = item,
                QueueItemId = checkoutId,
                QueueItemJsonData = queueItem.JsonData,
                TabId = tabId,
                QueueName = queueName
            };

            // The timeout comes from the preprocessing done once in Start. The timer starts here,
            // before the task is registered and the engine is created.
            var timeoutCts = pool.Config.TimeoutMs.HasValue
                ? new CancellationTokenSource(pool.Config.TimeoutMs.Value)
                : null;

            // The task token trips on pool stop, on the shared lifetime, on timeout or on a
            // task-manager stop, because it is linked to the worker token ct.
            var taskCts = timeoutCts is not null
                ? CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(ct);

            var taskDescription = $"Worker: {queueName} (item {checkoutId})";
            // The task is registered with the pool's origin, so automation-started pools produce
            // automation-origin tasks.
            var scriptTask = taskManager.RegisterExternalTask(
                taskDescription, taskCts, pool.Origin);
            scriptTask.QueueName = queueName;
            scriptTask.QueueItemKey = checkoutId;
            scriptTask.WorkerIndex = workerIndex;
            scriptTask.ScriptPath = pool.Config.ScriptPath;
            scriptTask.Language = _engineRegistry.DetectLanguage(pool.Config.ScriptPath);
            scriptTask.Attempt = queueItem.Attempts;
            scriptTask.TimeoutMs = pool.Config.TimeoutMs;
            // Ledger values replace the queue attempt count, as in RunOne.
            ApplyWorkflowContext(scriptTask, preparation);

            // The context must be set before the script starts, so a script looking up its item by
            // task id finds it.
            SetWorkerContext(scriptTask.Id, workerCtx);
            PublishWorkerItemStarted(queueName, checkoutId, scriptTask.Id, workerIndex);

            IScriptEngine? engine = null;
            try
            {
                var scriptCtx = contextFactory.Create();
                scriptCtx.TaskId = scriptTask.Id;
                scriptCtx.Origin = scriptTask.Origin;
                scriptCtx.CancellationToken = taskCts.Token;

                // As in RunOne, no timeout directive means 365 days, so only a stop ends the
                // script.
                var effectiveTimeout = pool.Config.TimeoutMs.HasValue
                    ? TimeSpan.FromMilliseconds(pool.Config.TimeoutMs.Value)
                    : TimeSpan.FromDays(365);

                var language = _engineRegistry.DetectLanguage(pool.Config.ScriptPath);
                engine = _engineRegistry.Create(language, scriptCtx, effectiveTimeout, taskCts.Token);
                scriptTask.Engine = engine;

                if (engine is ClearScriptEngine clearScriptEngine)
                    clearScriptEngine.SetScriptPath(pool.Config.ScriptPath);

                // The source was preprocessed once in Start, so script edits take effect only
                // after the pool is restarted.
                var result = await Task.Run(
                    () => engine.ExecuteAsync(pool.Config.PreprocessedSource), ct);

                if (taskCts.IsCancellationRequested)
                {
                    // A timeout counts only if the pool was not also stopping. When both have
                    // fired, the item is reported as cancelled, because the stop takes precedence.
                    var wasTimeout = (timeoutCts?.IsCancellationRequested ?? false) && !ct.IsCancellationRequested;
                    var status = wasTimeout
                        ? ScriptTaskStatus.Failed
                        : ScriptTaskStatus.Cancelled;
                    var error = wasTimeout
                        ? $"Worker timed out after {pool.Config.TimeoutMs} ms"
                        : "Worker cancelled";

                    taskManager.CompleteExternalTask(scriptTask.Id, status, error);
                    AbortLinkedQueueWork(
                        workflowLedger,
                        queueRepo,
                        queueName,
                        checkoutId,
                        preparation,
                        scriptTask.Id,
                        error,
                        wasTimeout is false);
                    // Both timeouts and stops count as failures in the pool's counters, although
                    // their task status differs.
                    Interlocked.Increment(ref pool._failedCount);
                    PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex, status, error);

                    if (wasTimeout)
                        log.Log("ERROR", $"[Workers] Worker {workerLabel}: {error} for item {checkoutId}");
                    else
                        log.Log("WARN", $"[Workers] Worker {workerLabel}: {error} for item {checkoutId}");
                }
                else if (result.Success)
                {
                    // As in RunOne, success leaves finalizing the checkout to the script itself.
                    taskManager.CompleteExternalTask(scriptTask.Id,
                        ScriptTaskStatus.Completed, returnValues: result.ReturnValues);
                    Interlocked.Increment(ref pool._processedCount);
                    PublishWorkerItemCompleted(queueName, checkoutId, scriptTask.Id, workerIndex);
                    log.Log("INFO", $"[Workers] Worker {workerLabel}: completed item {checkoutId}");
                }
                else
                {
                    // A failing script aborts the checkout with its error and reconciles the
                    // ledger as a failure.
                    taskManager.CompleteExternalTask(scriptTask.Id,
                        ScriptTaskStatus.Failed, errorMessage: result.Error);
                    AbortLinkedQueueWork(
                        workflowLedger,
                        queueRepo,
                        queueName,
                        checkoutId,
                        preparation,
                        scriptTask.Id,
                        $"Worker failed: {result.Error}",
                        cancelled: false);
                    Interlocked.Increment(ref pool._failedCount);
                    PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex,
                        ScriptTaskStatus.Failed, result.Error);
                    log.Log("ERROR", $"[Workers] Worker {workerLabel}: Script failed for item {checkoutId}: {result.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                // The same classification is used as in the IsCancellationRequested branch. The
                // break below then ends the loop only when the pool itself is stopping.
                var wasTimeout = (timeoutCts?.IsCancellationRequested ?? false) && !ct.IsCancellationRequested;
                var status = wasTimeout
                    ? ScriptTaskStatus.Failed
                    : ScriptTaskStatus.Cancelled;
                var error = wasTimeout
                    ? $"Worker timed out after {pool.Config.TimeoutMs} ms"
                    : "Worker cancelled";

                taskManager.CompleteExternalTask(scriptTask.Id, status, error);
                AbortLinkedQueueWork(
                    workflowLedger,
                    queueRepo,
                    queueName,
                    checkoutId,
                    preparation,
                    scriptTask.Id,
                    error,
                    cancelled: !wasTimeout);
                Interlocked.Increment(ref pool._failedCount);
                PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex, status, error);

                if (wasTimeout)
                    log.Log("ERROR", $"[Workers] Worker {workerLabel}: {error} for item {checkoutId}");
                else
                    log.Log("WARN", $"[Workers] Worker {workerLabel}: {error} for item {checkoutId}");

                // A per-item timeout or task stop keeps the loop running. Only a pool-level
                // cancellation exits.
                if (ct.IsCancellationRequested) break;
            }
            catch (Exception ex)
            {
                taskManager.CompleteExternalTask(scriptTask.Id,
                    ScriptTaskStatus.Failed, errorMessage: ex.Message);
                AbortLinkedQueueWork(
                    workflowLedger,
                    queueRepo,
                    queueName,
                    checkoutId,
                    preparation,
                    scriptTask.Id,
                    $"Worker exception: {ex.Message}",
                    cancelled: false);
                Interlocked.Increment(ref pool._failedCount);
                PublishWorkerItemFailed(queueName, checkoutId, scriptTask.Id, workerIndex,
                    ScriptTaskStatus.Failed, ex.Message);
                log.Log("ERROR", $"[Workers] Worker {workerLabel}: Exception for item {checkoutId}: {ex.Message}");
            }
            finally
            {
                // Cleanup runs on every outcome, so a failed item never leaves a stale context or
                // an engine attached to its task.
                RemoveWorkerContext(scriptTask.Id);
                scriptTask.Engine = null;
                engine?.Dispose();
                taskCts.Dispose();
                timeoutCts?.Dispose();
            }

            // With a 2000 ms interval and an item taking 700 ms, the loop waits 1300 ms more. An
            // item taking 2500 ms gets no wait.
            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            var remainingDelay = intervalMs - (int)elapsed;
            if (remainingDelay > 0)
            {
                try { await Task.Delay(remainingDelay, ct); }
                catch (OperationCanceledException) { break; }
            }

            // The per-pass repository references are dropped, so the next pass always uses the
            // ones from a new context.
            queueRepo = null;
            workflowLedger = null;
        }

        // This is reached after a break or when the token trips. It balances the increment done in
        // Start.
        Interlocked.Decrement(ref pool._activeCount);
        log.Log("INFO", $"[Workers] Worker {workerLabel} stopped");
    }

    /// <summary>
    /// This builds the item object passed to scripts, with the checkout id as "id". The payload is
    /// taken from the queue item's JsonData.
    /// </summary>
    internal static object QueueItemToDict(string id, QueueItem item)
    {
        var data = JsInterop.DeserializeJsonData(item.JsonData);

        // Timestamps use the round-trip "o" format. A missing last-attempt time stays null rather
        // than becoming an empty string.
        return new Dictionary<string, object?>
        {
            ["id"] = id,
            ["data"] = data,
            ["priority"] = item.Priority,
            ["groupKey"] = item.GroupKey,
            ["attempts"] = item.Attempts,
            ["maxRetries"] = item.MaxRetries,
            ["enqueuedAt"] = item.EnqueuedAt.ToString("o"),
            ["lastAttemptAt"] = item.LastAttemptAt?.ToString("o"),
            ["lastError"] = item.LastError
        };
    }

    // ------------------------------------------------------------------
    // Queue definition resolution
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolve a pool definition. Cached definitions are authoritative for
    /// their queue; otherwise the shared resolver inspects enabled workflow names.
    /// Caller-specific options (layout, dequeue, etc.) still come from the
    /// resolved definition.
    /// </summary>
    private WorkerPoolDefinition? ResolvePoolDefinition(string queueName)
    {
        // The cache is checked case-insensitively and global definitions come first, so a cached
        // global definition wins without any disk access.
        var cached = Definitions.FirstOrDefault(d =>
            string.Equals(d.Queue, queueName, StringComparison.OrdinalIgnoreCase));
        if (cached is not null)
            return cached;

        // When the cache misses, this falls through to workflow discovery, which may also add that
        // workflow's pools to the cache.
        return ResolveDefinitions([queueName]).FirstOrDefault();
    }

    /// <summary>
    /// This is a quiet variant of LoadDefinitionsFromFile for discovery. Invalid or unresolvable
    /// pools are skipped without warnings, strategies are registered only when at least one pool is
    /// valid, and a parse or read error is logged and yields an empty list.
    /// </summary>
    private List<WorkerPoolDefinition> TryReadWorkerDefinitionsForDiscovery(
        Workspace workspace,
        string queuesPath,
        string basePath,
        string workflowName)
    {
        var definitions = new List<WorkerPoolDefinition>();
        if (!File.Exists(queuesPath))
            return definitions;

        try
        {
            var json   = File.ReadAllText(queuesPath);
            var config = System.Text.Json.JsonSerializer.Deserialize<WorkersJsonConfig>(json);
            if (config?.Pools is null || config.Pools.Count == 0)
                return definitions;

            foreach (var def in config.Pools)
            {
                // Entries without a queue or script are dropped silently here, unlike the warning
                // on the load path.
                if (string.IsNullOrWhiteSpace(def.Queue) || string.IsNullOrWhiteSpace(def.Script))
                    continue;

                def.BasePath = basePath;

                if (workspace.ResolveScriptPath(def.Script, def.BasePath) is not null)
                    definitions.Add(def);
            }

            // Strategies of a workflow with no usable pools are not registered.
            if (definitions.Count > 0 && config.Strategies is not null)
                RegisterStrategies(workspace, config.Strategies, basePath, $"workflow:{workflowName}");
        }
        catch (Exception ex)
        {
            log.Log("ERROR", $"[Workers] Failed to discover queues.json for workflow '{workflowName}': {ex.Message}");
        }

        return definitions;
    }

    /// <summary>
    /// This resolves each strategy script relative to basePath and registers it as a file strategy.
    /// Unresolvable ones are warned about and skipped, and the tier string only labels the log
    /// lines.
    /// </summary>
    private void RegisterStrategies(
        Workspace workspace,
        IReadOnlyDictionary<string, string> strategies,
        string basePath,
        string tier)
    {
        int registered = 0;
        foreach (var (id, relativePath) in strategies)
        {
            var strategyPath = workspace.ResolveScriptPath(relativePath, basePath);
            if (strategyPath is null)
            {
                var attemptedPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
                log.Log("WARN", $"[Workers] Strategy script not found for '{id}': '{relativePath}'. Tried: {attemptedPath} ({tier})");
                continue;
            }

            strategyRegistry.Register(id, StrategyRegistry.StrategyKind.File, strategyPath);
            registered++;
        }

        if (registered > 0)
            log.Log("INFO", $"[Workers] Registered {registered} custom strategy(ies) from queues.json ({tier})");
    }

    /// <summary>
    /// This stops every Running task tagged with the queue, whether it came from a pool loop or
    /// from RunOne. The match is exact.
    /// </summary>
    private void StopRunningTasksForQueue(string queueName)
    {
        foreach (var task in taskManager.GetTasks()
            .Where(t => t.Status == ScriptTaskStatus.Running && t.QueueName == queueName))
        {
            taskManager.Stop(task.Id);
        }
    }

    /// <summary>
    /// This aborts the queue checkout and then reconciles the linked ledger claim. When the abort
    /// fails on a non-cancellation path, for example because the script already finalized the
    /// checkout before throwing, the ledger is left alone. Cancellations always attempt
    /// reconciliation, passing whether the queue abort actually happened.
    /// </summary>
    private void AbortLinkedQueueWork(
        IWorkflowLedgerRepository? workflowLedger,
        IScriptQueueRepository queueRepo,
        string queueName,
        string checkoutId,
        QueueLedgerPreparationResult preparation,
        string taskId,
        string reason,
        bool cancelled)
    {
        var queueAborted = AbortCheckoutIfStillOpen(queueRepo, checkoutId, reason);
        // A failed abort on a failure or timeout path returns early, since the checkout's outcome
        // was already settled elsewhere.
        if (!queueAborted && !cancelled)
            return;

        // A false result only logs a warning. Queue and ledger are then left as they are.
        if (!QueueLedgerConsistencyHelper.TryReconcileAbortedQueueWork(
                workflowLedger,
                preparation,
                queueName,
                checkoutId,
                source: "queue-worker-service",
                taskId: taskId,
                reason: reason,
                cancelled: cancelled,
                queueAborted: queueAborted))
        {
            log.Log("WARN", $"[Workers] Checkout {checkoutId} cancellation/failure could not be reconciled with its linked ledger claim.");
        }
    }

    /// <summary>
    /// This returns true if the repository accepted the abort. Any exception is treated as "already
    /// finalized or not abortable", logged at INFO, and returns false.
    /// </summary>
    private bool AbortCheckoutIfStillOpen(IScriptQueueRepository queueRepo, string checkoutId, string reason)
    {
        try
        {
            queueRepo.Abort(checkoutId, reason);
            return true;
        }
        catch (Exception abortEx)
        {
            log.Log("INFO", $"[Workers] Checkout {checkoutId} was already finalized or could not be aborted: {abortEx.Message}");
            return false;
        }
    }

    /// <summary>
    /// This finalizes an item that failed ledger preparation. Envelope-required queues try to
    /// dead-letter it directly, and other queues just abort the checkout.
    /// </summary>
    private void FinalizeRejectedCheckout(
        IScriptQueueRepository queueRepo,
        string queueName,
        string checkoutId,
        QueueItem queueItem,
        bool deadLetter,
        string reason)
    {
        if (!deadLetter)
        {
            AbortCheckoutIfStillOpen(queueRepo, checkoutId, reason);
            return;
        }

        try
        {
            // A false result or an exception from dead-lettering falls back to a plain abort, so
            // the checkout is always finalized one way or the other.
            if (!queueRepo.DeadLetterCheckedOutItem(queueName, checkoutId, queueItem, reason))
                AbortCheckoutIfStillOpen(queueRepo, checkoutId, reason);
        }
        catch (Exception ex)
        {
            log.Log("INFO", $"[Workers] Checkout {checkoutId} could not be dead-lettered directly: {ex.Message}");
            AbortCheckoutIfStillOpen(queueRepo, checkoutId, reason);
        }
    }

    /// <summary>
    /// This and the two publishers below are no-ops without an event bus. The worker index is null
    /// for RunOne items.
    /// </summary>
    private void PublishWorkerItemStarted(
        string queueName,
        string checkoutId,
        string taskId,
        int? workerIndex)
    {
        operationalEvents?.Publish(new WorkerItemStartedEvent(
            DateTimeOffset.UtcNow,
            queueName,
            checkoutId,
            taskId,
            workerIndex));
    }

    private void PublishWorkerItemCompleted(
        string queueName,
        string checkoutId,
        string taskId,
        int? workerIndex)
    {
        operationalEvents?.Publish(new WorkerItemCompletedEvent(
            DateTimeOffset.UtcNow,
            queueName,
            checkoutId,
            taskId,
            workerIndex));
    }

    /// <summary>
    /// The task id is null for items rejected before a task was registered, such as preparation or
    /// RunOne tab failures.
    /// </summary>
    private void PublishWorkerItemFailed(
        string queueName,
        string checkoutId,
        string? taskId,
        int? workerIndex,
        ScriptTaskStatus status,
        string? error)
    {
        operationalEvents?.Publish(new WorkerItemFailedEvent(
            DateTimeOffset.UtcNow,
            queueName,
            checkoutId,
            taskId,
            workerIndex,
            status,
            error));
    }

    /// <summary>
    /// This copies ledger identity onto the task. With neither a prepared nor an original item, the
    /// task keeps its queue-derived values.
    /// </summary>
    private static void ApplyWorkflowContext(
        ScriptTask task,
        QueueLedgerPreparationResult preparation)
    {
        // The prepared item reflects the state after preparation, so it is preferred over the
        // original.
        var item = preparation.PreparedItem ?? preparation.OriginalItem;
        if (item is null)
            return;

        task.WorkflowName = item.WorkflowName;
        task.RunId = item.RunId;
        task.LedgerItemId = item.Id;
        task.WorkflowStage = item.Stage;
        task.WorkflowState = item.State;
        // This overwrites the queue attempt count set earlier with the ledger item's count.
        task.Attempt = item.AttemptCount;
    }

    /// <summary>
    /// This bounds each worker-tab creation, both in pool startup and in RunOne.
    /// </summary>
    private static readonly TimeSpan WorkerTabStartupTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// This is the tracking record for one RunOne task, keyed by task id in _activeRunOnes. Stop
    /// filters it by queue, GetStatus groups it by queue, and the lifetime logic checks whether any
    /// remain.
    /// </summary>
    private class ActiveRunOne
    {
        public string QueueName { get; init; } = "";
        public string? WorkflowRunId { get; init; }
        public string ScriptPath { get; init; } = "";
        public string CheckoutId { get; init; } = "";
        public string TabId { get; init; } = "";
        public string TaskId { get; init; } = "";
        /// <summary>
        /// The token source stored here is the task's own. It is disposed in the background task's
        /// finally block, after the entry has been removed.
        /// </summary>
        public CancellationTokenSource Cts { get; init; } = new();
        public IScriptEngine? Engine { get; set; }
    }

    /// <summary>
    /// This holds one pool's config, its tab per worker (blank for browserless pools), the token
    /// source and task of each worker loop, and counters updated with Interlocked by the loops.
    /// </summary>
    private class WorkerPool
    {
        public WorkerPoolConfig Config { get; set; } = new();
        public ScriptTaskOrigin Origin { get; set; } = ScriptTaskOrigin.System;
        public List<string> TabIds { get; set; } = [];
        public List<CancellationTokenSource> WorkerCts { get; set; } = [];
        public List<Task> WorkerTasks { get; set; } = [];
        /// <summary>
        /// These are fields rather than properties so the worker loops can update them with
        /// Interlocked.
        /// </summary>
        internal int _activeCount;
        internal int _processedCount;
        internal int _failedCount;

        /// <summary>
        /// The setter is used by Start's non-atomic increment before each loop launches. The loops
        /// decrement the count with Interlocked.
        /// </summary>
        public int ActiveCount
        {
            get => _activeCount;
            set => _activeCount = value;
        }

        public int ProcessedCount => _processedCount;
        public int FailedCount => _failedCount;
        /// <summary>
        /// A pool counts as running while any of its loops has not exited, including loops that are
        /// still waiting out their stagger.
        /// </summary>
        public bool IsRunning => _activeCount > 0;
    }
}
