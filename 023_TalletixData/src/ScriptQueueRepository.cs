/*
 * Wraps a StratQueue client as Talletix's script queue, layering in-memory checkout tracking,
 * per-group time-limited holds and operational event publishing on top of the library's enqueue,
 * dequeue, commit, release and abort calls. Each dequeue goes through HeldGroupFilteringStrategy,
 * which hides items whose group is held before delegating to FIFO, round-robin, a custom strategy
 * or a workflow-run selector. A checkout must be obtained by Dequeue, DequeueWorkflowRun or
 * WaitForItem before Commit, Release, Defer or Abort can find it in the tracking map. Defer places
 * a hold on the item's group and releases it, and WaitForItem polls using the earliest hold
 * expiry.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Talletix.Services;
using StratQueue;

namespace Talletix.Data;

/// <summary>
/// Implements <see cref="IScriptQueueRepository"/> using the StratQueue library.
/// </summary>
public class ScriptQueueRepository : IScriptQueueRepository, IDisposable
{
    /// <summary>
    /// Holds the StratQueue client, which this class owns and disposes.
    /// </summary>
    private readonly StratQueueClient _client;
    private readonly Func<string, IDequeueStrategy>? _customStrategyResolver;
    private readonly IOperationalEventBus? _operationalEvents;
    private bool _disposed;
    /// <summary>
    /// Queue names must be 1 to 100 ASCII letters, digits or underscores, anchored at both ends, so
    /// "jobs_1" passes and "jobs-1" or an empty string fails.
    /// </summary>
    private static readonly Regex ValidNamePattern = new(@"^[a-zA-Z0-9_]{1,100}$", RegexOptions.Compiled);
    /// <summary>
    /// Maps each checkout id from a dequeue to its queue name and a snapshot of the item taken at
    /// dequeue time. The map is read and changed only under _checkoutLock.
    /// </summary>
    private readonly Dictionary<string, TrackedCheckout> _checkouts = new(StringComparer.Ordinal);
    /// <summary>
    /// Stores group holds only in this instance's memory, keyed by queue name and group key. The
    /// map is read and changed only under _groupHoldLock.
    /// </summary>
    private readonly Dictionary<(string QueueName, string GroupKey), QueueGroupHold> _groupHolds = new();
    private readonly object _checkoutLock = new();
    private readonly object _groupHoldLock = new();

    public ScriptQueueRepository(
        string dbPath,
        Func<string, IDequeueStrategy>? customStrategyResolver = null,
        IOperationalEventBus? operationalEvents = null)
    {
        _client = new StratQueueClient(dbPath, null);
        _customStrategyResolver = customStrategyResolver;
        _operationalEvents = operationalEvents;
    }

    /// <summary>
    /// Every public entry point that takes a queue name calls this first, so an invalid name throws
    /// ArgumentException before any client call runs.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (!ValidNamePattern.IsMatch(name))
            throw new ArgumentException($"Queue name '{name}' is invalid. Use only letters, numbers, and underscores (1–100 chars).");
    }

    /// <summary>
    /// Lower-cases the name before matching, so "FIFO" and "RoundRobin" both resolve, and null also
    /// means FIFO. Any other name goes to the custom resolver in its original casing; an unknown
    /// name, or one the resolver maps to null, throws. The resolved strategy is always wrapped so
    /// that held groups are filtered out.
    /// </summary>
    private IDequeueStrategy ResolveStrategy(string name, string? strategyName)
    {
        IDequeueStrategy innerStrategy = strategyName?.ToLowerInvariant() switch
        {
            null => new FifoStrategy(),
            "fifo" => new FifoStrategy(),
            "round-robin" => new RoundRobinStrategy(),
            "roundrobin" => new RoundRobinStrategy(),
            _ => _customStrategyResolver?.Invoke(strategyName!)
                ?? throw new ArgumentException($"Unknown dequeue strategy: '{strategyName}'. Use 'fifo', 'round-robin', or a registered custom strategy.")
        };
        return new HeldGroupFilteringStrategy(name, innerStrategy, this);
    }

    public void Enqueue(string name, string jsonData, int priority = 1, int maxRetries = 3, string? groupKey = null)
    {
        // Priority is clamped to 0..2 both in EnqueueCore and in the published event, so a
        // priority of 5 is stored and reported as 2 and -1 as 0.
        ValidateName(name);
        EnqueueCore(name, jsonData, priority, maxRetries, groupKey);
        _operationalEvents?.Publish(new QueueItemEnqueuedEvent(DateTimeOffset.UtcNow, name, Math.Clamp(priority, 0, 2), groupKey));
        PublishChanged(name, "enqueue");
    }

    public (string CheckoutId, QueueItem Item)? Dequeue(string name, string? strategy = null)
    {
        ValidateName(name);
        // The item is mapped twice: the tracked copy stays as the snapshot that Defer and Abort
        // read later, and the returned copy is a separate object.
        var checkedOut = _client.Dequeue(name, ResolveStrategy(name, strategy));
        if (checkedOut == null) return null;
        TrackCheckout(checkedOut.CheckoutId, name, ToTalletixItem(checkedOut.Item));
        _operationalEvents?.Publish(new QueueItemDequeuedEvent(DateTimeOffset.UtcNow, name, checkedOut.CheckoutId, strategy));
        PublishChanged(name, "dequeue");
        return (checkedOut.CheckoutId, ToTalletixItem(checkedOut.Item));
    }

    public (string CheckoutId, QueueItem Item)? DequeueWorkflowRun(string name, string workflowRunId)
    {
        ValidateName(name);
        // The id is trimmed before matching, so " run42 " selects items whose workflow.runId is
        // exactly "run42".
        workflowRunId = RequireWorkflowRunId(workflowRunId);
        var checkedOut = _client.Dequeue(name, new HeldGroupFilteringStrategy(name, new ExactWorkflowRunStrategy(workflowRunId), this));
        if (checkedOut == null) return null;
        TrackCheckout(checkedOut.CheckoutId, name, ToTalletixItem(checkedOut.Item));
        _operationalEvents?.Publish(new QueueItemDequeuedEvent(DateTimeOffset.UtcNow, name, checkedOut.CheckoutId, "workflow-run:" + workflowRunId));
        PublishChanged(name, "dequeue_workflow_run");
        return (checkedOut.CheckoutId, ToTalletixItem(checkedOut.Item));
    }

    public void Commit(string checkoutId)
    {
        // Untracking comes before the client commit, and no check is made that the id was tracked,
        // so the queue name in the events can be null.
        var queueName = UntrackCheckout(checkoutId);
        _client.Commit(checkoutId);
        _operationalEvents?.Publish(new QueueItemCommittedEvent(DateTimeOffset.UtcNow, queueName, checkoutId));
        PublishChanged(queueName, "commit");
    }

    public void Release(string checkoutId)
    {
        // Only checkouts still in the tracking map can be released; anything else throws before
        // the client is called.
        var queueName = UntrackCheckout(checkoutId)
            ?? throw new InvalidOperationException($"Queue checkout '{checkoutId}' is not active.");
        _client.Release(checkoutId);
        PublishChanged(queueName, "release");
    }

    public QueueDeferredItem Defer(string checkoutId, DateTimeOffset until, string? reason = null)
    {
        // Reads the tracked snapshot without removing it, because the Release call further down
        // does the untracking.
        var trackedCheckout = GetTrackedCheckout(checkoutId)
            ?? throw new InvalidOperationException($"Queue checkout '{checkoutId}' is not active.");
        var groupKey = trackedCheckout.Item.GroupKey?.Trim();
        if (string.IsNullOrEmpty(groupKey))
            throw new InvalidOperationException("Queue item cannot be deferred without a group key.");

        var now = DateTimeOffset.UtcNow;
        // The hold must end after now and no more than one day ahead, so until = now + 25h throws
        // and until = now + 1h is accepted.
        if (until <= now)
            throw new ArgumentOutOfRangeException(nameof(until), "Deferred-until time must be in the future.");
        if (until > now.AddDays(1))
            throw new ArgumentOutOfRangeException(nameof(until), "A queue group hold cannot exceed 24 hours.");

        // Blank reasons become null, and longer reasons are trimmed and cut to their first 256
        // characters.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (normalizedReason is { Length: > 256 })
            normalizedReason = normalizedReason[..256];

        // The group is held before the item is released. The other order would give a concurrent
        // dequeue a window to pick the same group up again before the hold exists.
        HoldGroup(trackedCheckout.QueueName, groupKey, until, normalizedReason);
        Release(checkoutId);
        PublishChanged(trackedCheckout.QueueName, "defer_group");
        return new QueueDeferredItem(trackedCheckout.QueueName, groupKey, until, normalizedReason);
    }

    public bool Abort(string checkoutId, string? error = null)
    {
        // Removes the checkout first, so a second Abort on the same id throws instead of reaching
        // the client.
        var trackedCheckout = UntrackCheckoutDetails(checkoutId)
            ?? throw new InvalidOperationException($"Queue checkout '{checkoutId}' is not active.");
        var item = trackedCheckout.Item;
        // The dead-letter result is worked out from the dequeue-time snapshot, not read back from
        // the client. With Attempts 2 and MaxRetries 3, 2 + 1 >= 3 gives true; with Attempts 0 and
        // MaxRetries 3 it gives false.
        var deadLettered = item.Attempts + 1 >= item.MaxRetries;
        _client.Abort(checkoutId, error);
        _operationalEvents?.Publish(new QueueItemAbortedEvent(DateTimeOffset.UtcNow, trackedCheckout.QueueName, checkoutId, error));
        PublishChanged(trackedCheckout.QueueName, "abort");
        return deadLettered;
    }

    public QueueItem? Peek(string name)
    {
        ValidateName(name);
        // Peek uses the default FIFO strategy wrapped in the hold filter, so it returns the same
        // item a default Dequeue would pick, or null when every pending group is held.
        var item = _client.Peek(name, ResolveStrategy(name, null));
        return item == null ? null : ToTalletixItem(item);
    }

    public int Count(string name)
    {
        ValidateName(name);
        // Counts all pending items in the client, including items in held groups.
        return _client.Count(name, ItemState.Pending);
    }

    public int CountWorkflowRun(string name, string workflowRunId)
    {
        ValidateName(name);
        workflowRunId = RequireWorkflowRunId(workflowRunId);
        // Loads every pending item and parses each payload as JSON, so the cost grows with the
        // queue's total pending size, not with the run's size.
        return ListAllPending(name)
            .Count(item => QueueItemBelongsToWorkflowRun(item.Payload, workflowRunId));
    }

    public IReadOnlyDictionary<string, int> CountByState(string name)
    {
        ValidateName(name);
        // Makes one client count call per ItemState value, keyed by the enum member's name.
        return Enum.GetValues<ItemState>()
            .ToDictionary(state => state.ToString(), state => _client.Count(name, state));
    }

    public void Clear(string name)
    {
        ValidateName(name);
        // Held groups for the queue are removed after the purge, so a later enqueue into a
        // previously deferred group is not hidden by an old hold.
        _client.Purge(name);
        ClearGroupHolds(name);
        _operationalEvents?.Publish(new QueueClearedEvent(DateTimeOffset.UtcNow, name));
        PublishChanged(name, "clear");
    }

    public IEnumerable<QueueItem> List(string name, int skip, int take) =>
        ListByState(name, nameof(ItemState.Pending), skip, take);

    public IEnumerable<QueueItem> ListWorkflowRun(string name, string workflowRunId, int skip, int take)
    {
        ValidateName(name);
        workflowRunId = RequireWorkflowRunId(workflowRunId);
        // A negative skip or take is treated as 0, and take 0 returns an empty array without
        // loading the queue.
        skip = Math.Max(0, skip);
        take = Math.Max(0, take);
        if (take == 0)
            return Array.Empty<QueueItem>();

        // Filtering, paging and mapping all happen in memory over the full pending list, and each
        // item is tagged Pending.
        return ListAllPending(name)
            .Where(item => QueueItemBelongsToWorkflowRun(item.Payload, workflowRunId))
            .Skip(skip)
            .Take(take)
            .Select(item => ToTalletixItem(item, ItemState.Pending))
            .ToArray();
    }

    public IEnumerable<QueueItem> ListByState(string name, string state, int skip, int take)
    {
        ValidateName(name);
        // The state name is parsed case-insensitively against ItemState, so "pending" works. Each
        // returned item is tagged with the parsed state rather than one read from the item.
        if (!Enum.TryParse<ItemState>(state, ignoreCase: true, out var itemState))
            throw new ArgumentException($"Unknown queue item state: '{state}'.");

        return _client.List(name, new ListOptions
        {
            State = itemState,
            Limit = take,
            Offset = skip
        }).Select(item => ToTalletixItem(item, itemState));
    }

    public IEnumerable<string> GetQueueNames() =>
        _client.GetQueueNames().OrderBy(n => n);

    public IEnumerable<DeadLetterItem> GetDeadLetterItems(string name, int skip, int take)
    {
        ValidateName(name);
        // The client call takes take before skip. The dead-letter time falls back to the enqueue
        // time when the item has no checkout time.
        return _client.GetDeadLetterItems(name, take, skip).Select(i => new DeadLetterItem
        {
            Id = i.Id,
            Item = ToTalletixItem(i),
            DeadLetteredAt = i.CheckedOutAt ?? i.EnqueuedAt
        });
    }

    public void RetryDeadLetterItem(string itemId)
    {
        // The item is addressed only by id, so no queue name is known and the events carry null.
        _client.Retry(itemId);
        _operationalEvents?.Publish(new QueueItemRetriedEvent(DateTimeOffset.UtcNow, null, itemId));
        PublishChanged(null, "retry_dead_letter");
    }

    public bool DeadLetterCheckedOutItem(string name, string checkoutId, QueueItem item, string reason)
    {
        ValidateName(name);
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("A dead-letter reason is required.", nameof(reason));

        // The checkout is committed first, which removes the original from the queue. A fresh copy
        // is then queued and dead-lettered by DeadLetterPayload.
        _client.Commit(checkoutId);
        UntrackCheckout(checkoutId);
        return DeadLetterPayload(name, item, reason);
    }

    public bool DeadLetterPendingItem(string name, QueueItem item, string reason)
    {
        ValidateName(name);
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("A dead-letter reason is required.", nameof(reason));

        // Requires EnqueuedAt to match when there is no usable id, so an identical payload
        // enqueued at a different time is not taken by mistake.
        var selector = new ExactPendingQueueItemStrategy(item, requireEnqueuedAt: true);
        var checkedOut = _client.Dequeue(name, selector);
        if (checkedOut == null)
            return false;

        _client.Commit(checkedOut.CheckoutId);
        UntrackCheckout(checkedOut.CheckoutId);
        return DeadLetterPayload(name, ToTalletixItem(checkedOut.Item), reason);
    }

    /// <summary>
    /// Puts a copy of the payload back in the queue with MaxRetries 0, then checks out that copy
    /// and aborts it with the reason. The copy's EnqueuedAt is unknown, so the lookup matches on
    /// payload, priority, group key and MaxRetries 0 only. Both branches publish and return true,
    /// including when the copy can't be found again.
    /// </summary>
    private bool DeadLetterPayload(string name, QueueItem item, string reason)
    {
        _client.Enqueue(name, item.JsonData, new EnqueueOptions
        {
            Priority = item.Priority,
            GroupKey = item.GroupKey,
            MaxRetries = 0
        });

        // The canonical item has no Id, which makes ExactPendingQueueItemStrategy fall back to
        // field matching.
        var canonical = new QueueItem
        {
            JsonData = item.JsonData,
            Priority = item.Priority,
            GroupKey = item.GroupKey,
            Attempts = item.Attempts,
            MaxRetries = 0,
            State = item.State,
            LastAttemptAt = item.LastAttemptAt,
            LastError = item.LastError
        };

        var checkedOut = _client.Dequeue(name, new ExactPendingQueueItemStrategy(canonical, requireEnqueuedAt: false));
        if (checkedOut == null)
        {
            _operationalEvents?.Publish(new QueueItemDeadLetteredEvent(DateTimeOffset.UtcNow, name, null, reason));
            PublishChanged(name, "dead_letter");
            return true;
        }

        _client.Abort(checkedOut.CheckoutId, reason);

        _operationalEvents?.Publish(new QueueItemDeadLetteredEvent(DateTimeOffset.UtcNow, name, null, reason));
        PublishChanged(name, "dead_letter");
        return true;
    }

    public bool DeletePendingItem(string name, QueueItem item)
    {
        ValidateName(name);
        // Uses the default requireEnqueuedAt of true. Committing the checkout removes the item,
        // and the return is false when no pending item matches.
        var checkedOut = _client.Dequeue(name, new ExactPendingQueueItemStrategy(item));
        if (checkedOut == null)
            return false;

        _client.Commit(checkedOut.CheckoutId);
        UntrackCheckout(checkedOut.CheckoutId);
        PublishChanged(name, "delete_pending");
        return true;
    }

    public QueueSchedulingStatus GetSchedulingStatus(string name)
    {
        ValidateName(name);
        // Pending items are counted whether or not they are held. If no holds are active, or none
        // of them covers a pending item, every pending item counts as eligible and no expiry is
        // reported.
        var pending = ListAllPending(name);
        var activeHolds = GetActiveGroupHolds(name);
        if (pending.Count == 0 || activeHolds.Count == 0)
        {
            return new QueueSchedulingStatus(
                    pending.Count,
                    pending.Count,
                    0,
                    0,
                    null,
                    null);
        }

        // Items without a group key are never counted as held.
        var heldItems = pending
            .Where(item => item.GroupKey != null && activeHolds.ContainsKey(item.GroupKey))
            .ToArray();
        if (heldItems.Length == 0)
        {
            return new QueueSchedulingStatus(
                    pending.Count,
                    pending.Count,
                    0,
                    0,
                    null,
                    null);
        }

        // Reduces the holds to one per distinct group and orders them by expiry, so element 0
        // supplies the earliest expiry and its reason. For example, three items across groups A
        // (10:05) and B (10:01) give two held groups, and B's 10:01 is the one reported.
        var nextHold = heldItems
            .Select(item => activeHolds[item.GroupKey!])
            .DistinctBy(hold => hold.GroupKey)
            .OrderBy(hold => hold.Until)
            .ToArray();

        return new QueueSchedulingStatus(
                pending.Count,
                pending.Count - heldItems.Length,
                heldItems.Length,
                nextHold.Length,
                nextHold[0].Until,
                nextHold[0].Reason);
    }

    public async Task<(string CheckoutId, QueueItem Item)?> WaitForItem(string name, int timeoutMs = 30000, string? strategy = null, CancellationToken ct = default)
    {
        ValidateName(name);
        // The linked token fires on either the caller's token or the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            while (true)
            {
                cts.Token.ThrowIfCancellationRequested();
                var result = Dequeue(name, strategy);
                if (result != null) return result;
                // When a hold is active, the sleep tracks its expiry clamped to 50..1000 ms: 3 s
                // away sleeps 1000 ms and 20 ms away sleeps 50 ms. With no hold the sleep is a
                // fixed 250 ms.
                var nextEligibleAt = GetSchedulingStatus(name).NextEligibleAt;
                var waitMs = nextEligibleAt == null
                    ? 250
                    : Math.Clamp((int)(nextEligibleAt.Value - DateTimeOffset.UtcNow).TotalMilliseconds, 50, 1000);
                await Task.Delay(waitMs, cts.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // ===== Mapping helpers =====

    private static QueueItem ToTalletixItem(StratQueue.QueueItem item, ItemState? state = null) => new()
    {
        Id = GetPublicValue(item, "Id")?.ToString() ?? GetPublicValue(item, "ItemId")?.ToString(),
        JsonData = item.Payload,
        State = state?.ToString() ?? GetPublicValue(item, "State")?.ToString() ?? nameof(ItemState.Pending),
        Priority = item.Priority,
        GroupKey = item.GroupKey,
        Attempts = item.Attempts,
        MaxRetries = item.MaxRetries,
        EnqueuedAt = item.EnqueuedAt,
        LastAttemptAt = item.CheckedOutAt,
        LastError = item.LastError
    };

    /// <summary>
    /// Looks up a public instance property first, then a public field, and returns null if neither
    /// exists.
    /// </summary>
    private static object? GetPublicValue(object target, string name)
    {
        var type = target.GetType();
        var property = type.GetProperty(name);
        if (property != null)
            return property.GetValue(target);
        return type.GetField(name)?.GetValue(target);
    }

    private void TrackCheckout(string checkoutId, string queueName, QueueItem item)
    {
        lock (_checkoutLock)
            _checkouts[checkoutId] = new TrackedCheckout(queueName, item);
    }

    private TrackedCheckout? GetTrackedCheckout(string checkoutId)
    {
        lock (_checkoutLock)
            return _checkouts.TryGetValue(checkoutId, out var checkout) ? checkout : null;
    }

    private string? UntrackCheckout(string checkoutId) =>
        UntrackCheckoutDetails(checkoutId)?.QueueName;

    private TrackedCheckout? UntrackCheckoutDetails(string checkoutId)
    {
        lock (_checkoutLock)
        {
            return _checkouts.Remove(checkoutId, out var checkout) ? checkout : null;
        }
    }

    /// <summary>
    /// Merging keeps the later expiry and the new reason, and falls back to the old reason when the
    /// new one is null. If a hold ends at 10:00 and a defer asks for 09:30, the hold stays at
    /// 10:00.
    /// </summary>
    private void HoldGroup(string queueName, string groupKey, DateTimeOffset until, string? reason)
    {
        lock (_groupHoldLock)
        {
            var key = (queueName, groupKey);
            if (_groupHolds.TryGetValue(key, out var existing) && existing.Until > until)
                until = existing.Until;

            _groupHolds[key] = new QueueGroupHold(groupKey, until, reason ?? existing?.Reason);
        }
    }

    /// <summary>
    /// Each call prunes expired holds for every queue, not just the one asked for, then returns a
    /// copy of this queue's holds keyed by group. Callers can therefore use the result without
    /// holding the lock.
    /// </summary>
    private IReadOnlyDictionary<string, QueueGroupHold> GetActiveGroupHolds(string queueName)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_groupHoldLock)
        {
            foreach (var expired in _groupHolds
                         .Where(pair => pair.Value.Until <= now)
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                _groupHolds.Remove(expired);
            }

            return _groupHolds
                .Where(pair => string.Equals(pair.Key.QueueName, queueName, StringComparison.Ordinal))
                .ToDictionary(
                    pair => pair.Key.GroupKey,
                    pair => pair.Value,
                    StringComparer.Ordinal);
        }
    }

    private void ClearGroupHolds(string queueName)
    {
        lock (_groupHoldLock)
        {
            foreach (var key in _groupHolds.Keys
                         .Where(key => string.Equals(key.QueueName, queueName, StringComparison.Ordinal))
                         .ToArray())
            {
                _groupHolds.Remove(key);
            }
        }
    }

    private void PublishChanged(string? queueName, string reason) =>
        _operationalEvents?.Publish(new QueueChangedEvent(DateTimeOffset.UtcNow, queueName, reason));

    private void EnqueueCore(string name, string jsonData, int priority, int maxRetries, string? groupKey)
    {
        _client.Enqueue(name, jsonData, new EnqueueOptions
        {
            Priority = Math.Clamp(priority, 0, 2),
            MaxRetries = maxRetries,
            GroupKey = groupKey
        });
    }

    /// <summary>
    /// Reads the pending count first and uses it as the list limit. Items enqueued between the two
    /// calls may fall outside that snapshot.
    /// </summary>
    private IReadOnlyList<StratQueue.QueueItem> ListAllPending(string name)
    {
        var total = _client.Count(name, ItemState.Pending);
        if (total == 0)
            return Array.Empty<StratQueue.QueueItem>();

        return _client.List(name, new ListOptions
        {
            State = ItemState.Pending,
            Limit = total,
            Offset = 0
        }).ToArray();
    }

    /// <summary>
    /// Selects among pending items across all priorities and groups, and ignores any held-group
    /// filtering unless it is wrapped.
    /// </summary>
    private sealed class ExactWorkflowRunStrategy : IDequeueStrategy
    {
        private readonly string _workflowRunId;

        public ExactWorkflowRunStrategy(string workflowRunId) => _workflowRunId = workflowRunId;

        public StratQueue.QueueItem? SelectNext(QueueState state, DequeueContext context)
        {
            StratQueue.QueueItem? selected = null;
            foreach (var item in state.PendingByPriority.Values.SelectMany(items => items))
            {
                if (!QueueItemBelongsToWorkflowRun(item.Payload, _workflowRunId))
                    continue;

                // Keeps the item with the largest Priority value, and on a tie the earliest
                // EnqueuedAt. Given run items at priorities 1 and 2, the priority 2 item wins even
                // if it was enqueued later.
                if (selected == null ||
                    item.Priority > selected.Priority ||
                    item.Priority == selected.Priority && item.EnqueuedAt < selected.EnqueuedAt)
                {
                    selected = item;
                }
            }

            return selected;
        }
    }

    private static string RequireWorkflowRunId(string? workflowRunId)
    {
        var normalized = workflowRunId?.Trim();
        if (string.IsNullOrEmpty(normalized))
            throw new ArgumentException("Workflow run id is required.", nameof(workflowRunId));
        return normalized;
    }

    /// <summary>
    /// Matches only payloads shaped like {"workflow":{"runId":"&lt;id&gt;"}} with a string runId
    /// equal to the id, ordinal. Blank or malformed JSON yields false instead of throwing.
    /// </summary>
    private static bool QueueItemBelongsToWorkflowRun(string? payload, string workflowRunId)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("workflow", out var workflow) &&
                workflow.ValueKind == JsonValueKind.Object &&
                workflow.TryGetProperty("runId", out var runId) &&
                runId.ValueKind == JsonValueKind.String &&
                string.Equals(runId.GetString(), workflowRunId, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Finds one specific pending item, and returns the first match in PendingByPriority
    /// enumeration order.
    /// </summary>
    private sealed class ExactPendingQueueItemStrategy : IDequeueStrategy
    {
        private readonly QueueItem _target;
        private readonly bool _requireEnqueuedAt;

        public ExactPendingQueueItemStrategy(QueueItem target, bool requireEnqueuedAt = true)
        {
            _target = target;
            _requireEnqueuedAt = requireEnqueuedAt;
        }

        public StratQueue.QueueItem? SelectNext(QueueState state, DequeueContext context) =>
            state.PendingByPriority.Values.SelectMany(items => items).FirstOrDefault(Matches);

        /// <summary>
        /// When both sides have a non-blank id, only the ids are compared. Otherwise payload,
        /// priority, MaxRetries and group key must all match, plus EnqueuedAt when
        /// _requireEnqueuedAt is set.
        /// </summary>
        private bool Matches(StratQueue.QueueItem item)
        {
            var id = GetPublicValue(item, "Id")?.ToString() ?? GetPublicValue(item, "ItemId")?.ToString();
            if (!string.IsNullOrWhiteSpace(_target.Id) &&
                !string.IsNullOrWhiteSpace(id))
            {
                return string.Equals(_target.Id, id, StringComparison.Ordinal);
            }

            return item.Payload == _target.JsonData &&
                item.Priority == _target.Priority &&
                item.MaxRetries == _target.MaxRetries &&
                string.Equals(item.GroupKey, _target.GroupKey, StringComparison.Ordinal) &&
                (!_requireEnqueuedAt || item.EnqueuedAt == _target.EnqueuedAt);
        }
    }

    /// <summary>
    /// Builds a reduced QueueState containing only groups that are not held, then lets the inner
    /// strategy choose within it. The queue is left untouched.
    /// </summary>
    private sealed class HeldGroupFilteringStrategy : IDequeueStrategy
    {
        private readonly string _queueName;
        private readonly IDequeueStrategy _inner;
        private readonly ScriptQueueRepository _owner;

        public HeldGroupFilteringStrategy(string queueName, IDequeueStrategy inner, ScriptQueueRepository owner)
        {
            _queueName = queueName;
            _inner = inner;
            _owner = owner;
        }

        public StratQueue.QueueItem? SelectNext(QueueState state, DequeueContext context)
        {
            // With no active holds the original state is passed through unchanged.
            var holds = _owner.GetActiveGroupHolds(_queueName);
            if (holds.Count == 0)
                return _inner.SelectNext(state, context);

            // If every group in the state is held, no item is selected at all.
            var eligibleGroups = state.GroupKeys.Where(group => !holds.ContainsKey(group)).ToArray();
            if (eligibleGroups.Length == 0)
                return null;

            var eligibleGroupSet = eligibleGroups.ToHashSet(StringComparer.Ordinal);
            var filteredGroupIndex = state.GroupIndex
                .Where(pair => eligibleGroupSet.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // Items without a group key are looked up as the empty string, so they survive only if
            // state.GroupKeys itself contains an empty key.
            var filteredPendingByPriority = state.PendingByPriority.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<StratQueue.QueueItem>)pair.Value
                    .Where(item => eligibleGroupSet.Contains(item.GroupKey ?? string.Empty))
                    .ToArray());
            var filteredState = new QueueState
            {
                GroupKeys = eligibleGroups,
                GroupIndex = filteredGroupIndex,
                PendingByPriority = filteredPendingByPriority,
                PendingCount = filteredGroupIndex.Values.Sum(items => items.Count)
            };
            return _inner.SelectNext(filteredState, context);
        }
    }

    /// <summary>
    /// Holds the queue name and the item as they were at dequeue time.
    /// </summary>
    private sealed record TrackedCheckout(string QueueName, QueueItem Item);
    /// <summary>
    /// The group key is stored again here so that hold values can be deduplicated by group in
    /// GetSchedulingStatus.
    /// </summary>
    private sealed record QueueGroupHold(string GroupKey, DateTimeOffset Until, string? Reason);

    public void Dispose()
    {
        // Repeated calls dispose the client only once.
        if (!_disposed)
        {
            _client.Dispose();
            _disposed = true;
        }
    }
}
