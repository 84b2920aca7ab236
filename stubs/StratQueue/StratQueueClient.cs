// Stand-in for the StratQueue library: the client, persisting every queue in one SQLite file.
using Microsoft.Data.Sqlite;

namespace StratQueue;

/// <summary>
/// Durable priority/group work queues. Dequeue hands the pending items to a strategy and checks
/// out the one it picks; Commit removes it, Release returns it, Abort counts a failed attempt and
/// dead-letters the item once its attempts reach MaxRetries.
/// </summary>
public sealed class StratQueueClient : IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly StratQueueOptions _options;
    private readonly object _lock = new();

    public StratQueueClient(string dbPath, StratQueueOptions? options)
    {
        _options = options ?? new StratQueueOptions();
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        _connection.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS items (
                id TEXT PRIMARY KEY, queue TEXT NOT NULL, payload TEXT NOT NULL, priority INTEGER NOT NULL,
                group_key TEXT, attempts INTEGER NOT NULL, max_retries INTEGER NOT NULL, state INTEGER NOT NULL,
                enqueued_at INTEGER NOT NULL, checked_out_at INTEGER, last_error TEXT, checkout_id TEXT);
            CREATE INDEX IF NOT EXISTS ix_items_queue_state ON items(queue, state);
            CREATE TABLE IF NOT EXISTS cursors (queue TEXT PRIMARY KEY, last_group TEXT);
            """);
    }

    public string Enqueue(string queueName, string payload, EnqueueOptions? options = null)
    {
        options ??= new EnqueueOptions();
        var id = Guid.NewGuid().ToString("N");
        lock (_lock)
        {
            Execute("""
                INSERT INTO items (id, queue, payload, priority, group_key, attempts, max_retries, state, enqueued_at)
                VALUES ($id, $queue, $payload, $priority, $group, 0, $max, $state, $at)
                """,
                ("$id", id), ("$queue", queueName), ("$payload", payload), ("$priority", options.Priority),
                ("$group", options.GroupKey), ("$max", options.MaxRetries), ("$state", (int)ItemState.Pending),
                ("$at", NextTimestamp()));
        }
        return id;
    }

    public CheckedOutItem? Dequeue(string queueName, IDequeueStrategy strategy)
    {
        lock (_lock)
        {
            ReclaimExpiredCheckouts();
            var picked = Select(queueName, strategy);
            if (picked == null)
                return null;
            var checkoutId = Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.UtcNow;
            var changed = Execute(
                "UPDATE items SET state = $checkedOut, checkout_id = $checkout, checked_out_at = $now WHERE id = $id AND state = $pending",
                ("$checkedOut", (int)ItemState.CheckedOut), ("$checkout", checkoutId), ("$now", now.UtcTicks),
                ("$id", picked.Id), ("$pending", (int)ItemState.Pending));
            if (changed == 0)
                return null;
            Execute("INSERT INTO cursors (queue, last_group) VALUES ($queue, $group) ON CONFLICT(queue) DO UPDATE SET last_group = excluded.last_group",
                ("$queue", queueName), ("$group", picked.GroupKey ?? string.Empty));
            return new CheckedOutItem(checkoutId, Read("SELECT * FROM items WHERE id = $id", ("$id", picked.Id)).Single());
        }
    }

    public QueueItem? Peek(string queueName, IDequeueStrategy strategy)
    {
        lock (_lock)
            return Select(queueName, strategy);
    }

    public void Commit(string checkoutId)
    {
        lock (_lock)
            Execute("DELETE FROM items WHERE checkout_id = $checkout AND state = $state",
                ("$checkout", checkoutId), ("$state", (int)ItemState.CheckedOut));
    }

    public void Release(string checkoutId)
    {
        lock (_lock)
            Execute("UPDATE items SET state = $pending, checkout_id = NULL WHERE checkout_id = $checkout AND state = $state",
                ("$pending", (int)ItemState.Pending), ("$checkout", checkoutId), ("$state", (int)ItemState.CheckedOut));
    }

    public void Abort(string checkoutId, string? error)
    {
        lock (_lock)
            Execute("""
                UPDATE items SET attempts = attempts + 1, last_error = $error, checkout_id = NULL,
                    state = CASE WHEN attempts + 1 >= max_retries THEN $dead ELSE $pending END
                WHERE checkout_id = $checkout AND state = $state
                """,
                ("$error", error), ("$dead", (int)ItemState.DeadLetter), ("$pending", (int)ItemState.Pending),
                ("$checkout", checkoutId), ("$state", (int)ItemState.CheckedOut));
    }

    public int Count(string queueName, ItemState state)
    {
        lock (_lock)
        {
            using var command = Command("SELECT COUNT(*) FROM items WHERE queue = $queue AND state = $state",
                ("$queue", queueName), ("$state", (int)state));
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    public IEnumerable<QueueItem> List(string queueName, ListOptions options)
    {
        lock (_lock)
            return Read("SELECT * FROM items WHERE queue = $queue AND state = $state ORDER BY enqueued_at LIMIT $limit OFFSET $offset",
                ("$queue", queueName), ("$state", (int)options.State), ("$limit", options.Limit), ("$offset", options.Offset));
    }

    public IEnumerable<string> GetQueueNames()
    {
        lock (_lock)
        {
            using var command = Command("SELECT DISTINCT queue FROM items");
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
                names.Add(reader.GetString(0));
            return names;
        }
    }

    public IEnumerable<QueueItem> GetDeadLetterItems(string queueName, int limit, int offset) =>
        List(queueName, new ListOptions { State = ItemState.DeadLetter, Limit = limit, Offset = offset });

    /// <summary>Returns a dead-lettered item to pending with its attempts reset.</summary>
    public void Retry(string itemId)
    {
        lock (_lock)
            Execute("UPDATE items SET state = $pending, attempts = 0 WHERE id = $id AND state = $dead",
                ("$pending", (int)ItemState.Pending), ("$id", itemId), ("$dead", (int)ItemState.DeadLetter));
    }

    public void Purge(string queueName)
    {
        lock (_lock)
        {
            Execute("DELETE FROM items WHERE queue = $queue", ("$queue", queueName));
            Execute("DELETE FROM cursors WHERE queue = $queue", ("$queue", queueName));
        }
    }

    public void Dispose() => _connection.Dispose();

    private QueueItem? Select(string queueName, IDequeueStrategy strategy)
    {
        var pending = Read("SELECT * FROM items WHERE queue = $queue AND state = $state ORDER BY enqueued_at",
            ("$queue", queueName), ("$state", (int)ItemState.Pending));
        if (pending.Count == 0)
            return null;
        var groupIndex = pending.GroupBy(item => item.GroupKey ?? string.Empty, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<QueueItem>)group.ToList(), StringComparer.Ordinal);
        var state = new QueueState
        {
            GroupKeys = groupIndex.Keys.ToList(),
            GroupIndex = groupIndex,
            PendingByPriority = pending.GroupBy(item => item.Priority)
                .ToDictionary(group => group.Key, group => (IReadOnlyList<QueueItem>)group.ToList()),
            PendingCount = pending.Count
        };
        string? lastGroup;
        using (var command = Command("SELECT last_group FROM cursors WHERE queue = $queue", ("$queue", queueName)))
            lastGroup = command.ExecuteScalar() as string;
        return strategy.SelectNext(state, new DequeueContext(queueName, lastGroup, DateTimeOffset.UtcNow));
    }

    private void ReclaimExpiredCheckouts() =>
        Execute("UPDATE items SET state = $pending, checkout_id = NULL WHERE state = $state AND checked_out_at < $cutoff",
            ("$pending", (int)ItemState.Pending), ("$state", (int)ItemState.CheckedOut),
            ("$cutoff", (DateTimeOffset.UtcNow - _options.CheckoutTimeout).UtcTicks));

    /// <summary>Enqueue times are strictly increasing so enqueue order survives equal clock readings.</summary>
    private long NextTimestamp()
    {
        using var command = Command("SELECT COALESCE(MAX(enqueued_at), 0) FROM items");
        return Math.Max(DateTimeOffset.UtcNow.UtcTicks, Convert.ToInt64(command.ExecuteScalar()) + 1);
    }

    private List<QueueItem> Read(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var items = new List<QueueItem>();
        while (reader.Read())
        {
            items.Add(new QueueItem
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                QueueName = reader.GetString(reader.GetOrdinal("queue")),
                Payload = reader.GetString(reader.GetOrdinal("payload")),
                Priority = reader.GetInt32(reader.GetOrdinal("priority")),
                GroupKey = reader["group_key"] as string,
                Attempts = reader.GetInt32(reader.GetOrdinal("attempts")),
                MaxRetries = reader.GetInt32(reader.GetOrdinal("max_retries")),
                State = (ItemState)reader.GetInt32(reader.GetOrdinal("state")),
                EnqueuedAt = new DateTime(reader.GetInt64(reader.GetOrdinal("enqueued_at")), DateTimeKind.Utc),
                CheckedOutAt = reader["checked_out_at"] is long ticks ? new DateTime(ticks, DateTimeKind.Utc) : null,
                LastError = reader["last_error"] as string
            });
        }
        return items;
    }

    private int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
