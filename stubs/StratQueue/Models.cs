// Stand-in for the StratQueue library: queue item, states, options and strategy contracts.
namespace StratQueue;

public enum ItemState
{
    Pending,
    CheckedOut,
    DeadLetter,
    // Committed items are removed, so no item is stored in this state.
    Completed
}

public sealed class QueueItem
{
    public string Id { get; init; } = string.Empty;
    public string QueueName { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public int Priority { get; init; }
    public string? GroupKey { get; init; }
    public int Attempts { get; init; }
    public int MaxRetries { get; init; }
    public ItemState State { get; init; }
    public DateTime EnqueuedAt { get; init; }
    public DateTime? CheckedOutAt { get; init; }
    public string? LastError { get; init; }
}

public sealed record CheckedOutItem(string CheckoutId, QueueItem Item);

public sealed class EnqueueOptions
{
    public int Priority { get; init; }
    public int MaxRetries { get; init; } = 3;
    public string? GroupKey { get; init; }
}

public sealed class ListOptions
{
    public ItemState State { get; init; } = ItemState.Pending;
    public int Limit { get; init; } = 100;
    public int Offset { get; init; }
}

public sealed class StratQueueOptions
{
    /// <summary>How long a checkout may stay open before its item returns to pending.</summary>
    public TimeSpan CheckoutTimeout { get; init; } = TimeSpan.FromHours(1);
}

/// <summary>
/// Pending items of one queue. Items without a group key are grouped under "".
/// PendingByPriority keys are priorities; each list is in enqueue order.
/// </summary>
public sealed class QueueState
{
    public IReadOnlyList<string> GroupKeys { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<QueueItem>> GroupIndex { get; init; } =
        new Dictionary<string, IReadOnlyList<QueueItem>>();
    public IReadOnlyDictionary<int, IReadOnlyList<QueueItem>> PendingByPriority { get; init; } =
        new Dictionary<int, IReadOnlyList<QueueItem>>();
    public int PendingCount { get; init; }
}

/// <summary>What a strategy knows besides the pending items: the queue and the last group served.</summary>
public sealed record DequeueContext(string QueueName, string? LastGroupKey, DateTimeOffset Now);

public interface IDequeueStrategy
{
    QueueItem? SelectNext(QueueState state, DequeueContext context);
}

/// <summary>Highest priority first, oldest first within a priority.</summary>
public sealed class FifoStrategy : IDequeueStrategy
{
    public QueueItem? SelectNext(QueueState state, DequeueContext context) =>
        state.PendingByPriority.OrderByDescending(pair => pair.Key)
            .SelectMany(pair => pair.Value.OrderBy(item => item.EnqueuedAt))
            .FirstOrDefault();
}

/// <summary>
/// Serves the groups in turn: the next group after the one served last (in GroupKeys order),
/// and within that group the FIFO choice.
/// </summary>
public sealed class RoundRobinStrategy : IDequeueStrategy
{
    public QueueItem? SelectNext(QueueState state, DequeueContext context)
    {
        var groups = state.GroupKeys.Where(state.GroupIndex.ContainsKey).ToList();
        if (groups.Count == 0)
            return null;
        var start = context.LastGroupKey is null ? 0 : groups.IndexOf(context.LastGroupKey) + 1;
        var group = groups[start % groups.Count];
        return state.GroupIndex[group]
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.EnqueuedAt)
            .FirstOrDefault();
    }
}
