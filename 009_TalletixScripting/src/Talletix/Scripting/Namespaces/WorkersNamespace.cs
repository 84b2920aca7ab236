using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.workers: worker pools that run a script per queue item, each item in its own task.</summary>
[ScriptNamespace("workers", "Worker pools that run a script for each item of a queue.")]
public sealed class WorkersNamespace(ScriptContext ctx)
{
    private IQueueWorkerService Workers => ctx.Workers ?? throw new InvalidOperationException("Worker service not available");

    /// <summary>
    /// config: clearTabs, layout and workers, a list of pools (queue, script, concurrency, dequeue,
    /// requiresWorkflowEnvelope, requiresBrowser, throttle.requestsPerMinute). Without a workers list
    /// the config itself is the one pool: start({queue, script, concurrency, layout}).
    /// </summary>
    [Description("Starts worker pools: {queue, script, concurrency, dequeue, requiresBrowser, throttle: {requestsPerMinute}, layout, clearTabs}, or {workers: [pools...], layout, clearTabs}.")]
    public void start(Dictionary<string, object?> config)
    {
        var start = new WorkerStartConfig();
        if (config.GetValueOrDefault("clearTabs") is bool clearTabs) start.ClearTabs = clearTabs;
        if (config.GetValueOrDefault("layout") is string layout) start.Layout = layout;

        // Pool entries that are not tables are skipped, and a pool missing an option keeps its
        // WorkerPoolConfig default.
        var pools = config.GetValueOrDefault("workers") is List<object?> workers ? workers : [config];
        foreach (var pool in pools.OfType<Dictionary<string, object?>>())
        {
            var worker = new WorkerPoolConfig();
            if (pool.GetValueOrDefault("queue") is string queue) worker.QueueName = queue;
            if (pool.GetValueOrDefault("script") is string script) worker.ScriptPath = script;
            if (pool.GetValueOrDefault("concurrency") is double concurrency) worker.Concurrency = (int)concurrency;
            if (pool.GetValueOrDefault("dequeue") is string dequeue) worker.DequeueStrategy = dequeue;
            if (pool.GetValueOrDefault("requiresWorkflowEnvelope") is bool envelope) worker.RequiresWorkflowEnvelope = envelope;
            if (pool.GetValueOrDefault("requiresBrowser") is bool browser) worker.RequiresBrowser = browser;
            if (pool.GetValueOrDefault("throttle") is Dictionary<string, object?> throttle && throttle.GetValueOrDefault("requestsPerMinute") is double rpm)
                worker.ThrottleRequestsPerMinute = (int)rpm;
            start.Workers.Add(worker);
        }

        // The origin is passed so worker scripts can keep the caller's MCP restrictions.
        Workers.Start(start, ctx.Origin);
    }

    [Description("Stops every worker pool.")]
    public void stop() => Workers.Stop();

    [Description("Pauses dequeuing; items in progress finish.")]
    public void pause() => Workers.Pause();

    [Description("Resumes dequeuing after pause.")]
    public void resume() => Workers.Resume();

    [Description("The state of each pool: queue, script, state, concurrency, activeWorkers, inFlightItems, processed, failed, remaining and scheduling counts.")]
    public List<Dictionary<string, object?>> status() =>
        Workers.GetStatus(true).Select(s => new Dictionary<string, object?>
        {
            ["queue"] = s.Queue,
            ["script"] = s.Script,
            ["state"] = s.State,
            ["concurrency"] = s.Concurrency,
            ["activeWorkers"] = s.ActiveWorkers,
            ["inFlightItems"] = s.InFlightItems,
            ["processed"] = s.Processed,
            ["failed"] = s.Failed,
            ["remaining"] = s.Remaining,
            ["eligibleRemaining"] = s.EligibleRemaining,
            ["heldItemCount"] = s.HeldItemCount,
            ["heldGroupCount"] = s.HeldGroupCount,
            ["nextEligibleAt"] = s.NextEligibleAt?.ToString("o"),
            ["waitingReason"] = s.WaitingReason,
            ["paused"] = s.Paused,
            ["requiresBrowser"] = s.RequiresBrowser
        }).ToList();
}

/// <summary>g.worker: the queue item a worker script was started for.</summary>
[ScriptNamespace("worker", "The queue item and tab of the running worker script.")]
public sealed class WorkerNamespace(ScriptContext ctx)
{
    /// <summary>tabId, queueName, prefetchTabId (when set) and item, the checked-out item whose id commit takes.</summary>
    [Description("The worker's tabId, queueName and item (the checked-out queue item; g.queue.commit(item.id) finishes it); fails outside a worker.")]
    public Dictionary<string, object?> getContext()
    {
        var workers = ctx.Workers ?? throw new InvalidOperationException("Worker service not available");
        // The worker context is keyed by task id, so this only works inside a script run by a worker.
        if (string.IsNullOrWhiteSpace(ctx.TaskId))
            throw new InvalidOperationException("Worker task id is not available.");
        var worker = workers.GetWorkerContext(ctx.TaskId) ?? throw new InvalidOperationException("Not running in a worker context");
        var context = new Dictionary<string, object?> { ["tabId"] = worker.TabId, ["queueName"] = worker.QueueName };
        if (worker.PrefetchTabId != null) context["prefetchTabId"] = worker.PrefetchTabId;
        context["item"] = worker.Item;
        return context;
    }
}
