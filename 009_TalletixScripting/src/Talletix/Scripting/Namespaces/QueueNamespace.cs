using System.ComponentModel;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.queue: the workspace work queues. Where Janet takes an options table with :queue, a queue name
/// may be given instead; where it takes a checked-out item table, its id (the checkout id) may be.
/// </summary>
[ScriptNamespace("queue", "Work queues of the workspace: enqueue, check out, commit, retry and dead-letter items.")]
public sealed class QueueNamespace(ScriptContext ctx)
{
    private const string DefaultQueue = "default";

    private IScriptQueueRepository Queue => ctx.Queue ?? throw new InvalidOperationException("g.queue requires an open workspace");

    /// <summary>
    /// enqueue(queue, item, options) or enqueue(options): options hold queue, item (required with the
    /// options form), priority (0), group and maxRetries (0).
    /// </summary>
    [Description("Adds an item: enqueue(queue, item, {priority, group, maxRetries}) or enqueue({queue, item, priority, group, maxRetries}).")]
    public bool enqueue(object queue, object? item = null, Dictionary<string, object?>? options = null)
    {
        if (queue is Dictionary<string, object?> table)
        {
            options = table;
            item = table.GetValueOrDefault("item");
        }
        if (item == null) throw new InvalidOperationException("item is required in options");
        Queue.Enqueue(QueueName(queue), JsonSerializer.Serialize(item), ScriptApi.Number(options, "priority") ?? 0, ScriptApi.Number(options, "maxRetries") ?? 0,
            (options?.GetValueOrDefault("group") as string)!);
        return true;
    }

    /// <summary>The next item checked out: id and checkoutId (the checkout id commit takes), data, queue and the item's counters; null when empty.</summary>
    [Description("Checks out the next item of the queue (a name or {queue}); returns it with id/checkoutId, data and queue, or null when empty.")]
    public Dictionary<string, object?>? dequeue(object? queue = null)
    {
        if (Queue.Dequeue(QueueName(queue)) is not { } next) return null;
        var item = CheckedOut(next.CheckoutId, next.Item);
        item["queue"] = QueueName(queue);
        return item;
    }

    [Description("Finishes a checked-out item (its id, or the item dequeue returned), removing it from the queue.")]
    public bool commit(object item)
    {
        Queue.Commit(CheckoutId(item));
        return true;
    }

    [Description("Gives a checked-out item (its id, or the item) back for a retry, noting the error.")]
    public bool abort(object item, string? error = null)
    {
        Queue.Abort(CheckoutId(item), error!);
        return true;
    }

    [Description("Returns a checked-out item (its id, or the item) to the queue.")]
    public bool defer(object item)
    {
        Queue.Defer(CheckoutId(item), DateTimeOffset.UtcNow);
        return true;
    }

    /// <summary>The next item without checking it out, so it has no id; null when empty.</summary>
    [Description("The next item of the queue without checking it out, or null.")]
    public Dictionary<string, object?>? peek(object? queue = null) =>
        Queue.Peek(QueueName(queue)) is { } item ? ItemDictionary(null, item) : null;

    [Description("The number of items waiting in the queue (a name or {queue}).")]
    public int count(object? queue = null) => Queue.Count(QueueName(queue));

    [Description("Why the queue's items are or are not being handed out: pending, eligible and held counts, next eligible time and reason.")]
    public Dictionary<string, object?> schedulingStatus(object? queue = null)
    {
        var status = Queue.GetSchedulingStatus(QueueName(queue));
        return new Dictionary<string, object?>
        {
            ["queue"] = QueueName(queue),
            ["pendingCount"] = status.PendingCount,
            ["eligibleCount"] = status.EligibleCount,
            ["heldItemCount"] = status.HeldItemCount,
            ["heldGroupCount"] = status.HeldGroupCount,
            ["nextEligibleAt"] = status.NextEligibleAt?.ToString("o"),
            ["reason"] = status.Reason
        };
    }

    [Description("Removes every item of the queue (a name or {queue}).")]
    public void clear(object? queue = null) => Queue.Clear(QueueName(queue));

    /// <summary>Despite the name, lists the dead-lettered items; options: queue, skip (0) and take (100).</summary>
    [Description("The queue's dead-lettered items, with deadLetterId and deadLetteredAt: options queue, skip (0) and take (100).")]
    public List<Dictionary<string, object?>> list(object? options = null)
    {
        var table = options as Dictionary<string, object?>;
        return Queue.GetDeadLetterItems(QueueName(options), ScriptApi.Number(table, "skip") ?? 0, ScriptApi.Number(table, "take") ?? 100).Select(dl =>
        {
            var item = ItemDictionary(null, dl.Item);
            item["deadLetterId"] = dl.Id;
            item["deadLetteredAt"] = dl.DeadLetteredAt.ToString("o");
            return item;
        }).ToList();
    }

    [Description("The names of the workspace's queues.")]
    public List<string> queues() => Queue.GetQueueNames().ToList();

    /// <summary>The reason given, else the item's lastError, else "dead-lettered by script".</summary>
    [Description("Moves a checked-out item (the item dequeue returned) to the dead-letter list, with an optional reason.")]
    public bool deadLetter(object item, string? reason = null)
    {
        if (item is not Dictionary<string, object?> table) throw new InvalidOperationException("Expected checked-out item table");
        reason ??= table.GetValueOrDefault("lastError") as string ?? "dead-lettered by script";
        var queueItem = new QueueItem
        {
            JsonData = JsonSerializer.Serialize(table.GetValueOrDefault("data")),
            Priority = ScriptApi.Number(table, "priority") ?? 0,
            GroupKey = table.GetValueOrDefault("groupKey") as string,
            MaxRetries = ScriptApi.Number(table, "maxRetries") ?? 0
        };
        Queue.DeadLetterCheckedOutItem(table.GetValueOrDefault("queue") as string ?? DefaultQueue, CheckoutId(item), queueItem, reason);
        return true;
    }

    [Description("Puts a dead-lettered item (its deadLetterId, or the item list returned) back in its queue.")]
    public bool retry(object item)
    {
        Queue.RetryDeadLetterItem(item switch
        {
            string id => id,
            Dictionary<string, object?> table => (table.GetValueOrDefault("deadLetterId") as string)!,
            _ => throw new InvalidOperationException("Expected dead letter item table")
        });
        return true;
    }

    /// <summary>Waits up to timeout ms for an item and checks it out; null when none arrived.</summary>
    [Description("Waits up to timeout ms (5000) for an item of the queue and checks it out; null when none arrived.")]
    public Dictionary<string, object?>? waitForItem(int timeout = 5000, string? queue = null) =>
        Queue.WaitForItem(queue ?? DefaultQueue, timeout, ct: ctx.CancellationToken).GetAwaiter().GetResult() is { } next
            ? CheckedOut(next.CheckoutId, next.Item)
            : null;

    /// <summary>type: "fair" (round robin) or "priority" (FIFO); "grouped" (the default) is refused by the workspace queue.</summary>
    [Description("Registers a named dequeue strategy: type \"fair\" or \"priority\" (\"grouped\", the default, is not supported by the workspace queue).")]
    public void registerStrategy(string name, string? type = null, Dictionary<string, object?>? options = null)
    {
        name = name.Trim();
        type = type?.ToLowerInvariant() ?? "grouped";
        var registry = ctx.StrategyRegistry ?? throw new InvalidOperationException("g.queue.registerStrategy requires a strategy registry");
        switch (type)
        {
            case "grouped":
                // The queue library has no per-group concurrency limit to register.
                throw new InvalidOperationException($"Grouped strategies (defaultMax {ScriptApi.Number(options, "defaultMax") ?? 1}) are not supported by the workspace queue.");
            case "fair":
                registry.RegisterInstance(name, new StratQueue.RoundRobinStrategy());
                break;
            case "priority":
                registry.RegisterInstance(name, new StratQueue.FifoStrategy());
                break;
            default:
                throw new InvalidOperationException($"Unknown strategy type '{type}'. Use grouped, fair, or priority.");
        }
    }

    /// <summary>A queue name given as text or as an options table's queue; the default queue otherwise.</summary>
    private static string QueueName(object? queue) =>
        (queue as string ?? (queue as Dictionary<string, object?>)?.GetValueOrDefault("queue") as string) ?? DefaultQueue;

    private static string CheckoutId(object item) => item switch
    {
        string id => id,
        Dictionary<string, object?> table => (table.GetValueOrDefault("id") as string)!,
        _ => throw new InvalidOperationException("Expected checked-out item table")
    };

    /// <summary>A checked-out item as the worker pools hand it over, with its checkout id also as checkoutId.</summary>
    private static Dictionary<string, object?> CheckedOut(string checkoutId, QueueItem item)
    {
        var dictionary = ItemDictionary(checkoutId, item);
        dictionary["checkoutId"] = checkoutId;
        return dictionary;
    }

    private static Dictionary<string, object?> ItemDictionary(string? id, QueueItem item)
    {
        var dictionary = (Dictionary<string, object?>)QueueWorkerService.QueueItemToDict(id!, item);
        if (id == null) dictionary.Remove("id");
        return dictionary;
    }
}
