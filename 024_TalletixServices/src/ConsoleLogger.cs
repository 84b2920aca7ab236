/*
 * Keeps recent log lines in an in-memory queue capped at 500 entries, raises an event for each
 * one, and for task-scoped lines also stores them through the task log repository and appends them
 * to the script task manager's live log. The task manager comes from a delegate that either wraps
 * a fixed instance or resolves it from a service provider on each call. Only buffer access happens
 * under the lock.
 */
using Talletix.Data;

namespace Talletix.Services;

public class ConsoleLogger : IConsoleLogger
{
    private readonly TaskLogRepository _taskLogRepo;
    /// <summary>
    /// Invoked on every task-scoped log; a null result skips the live append.
    /// </summary>
    private readonly Func<Talletix.Scripting.ScriptTaskManager> _taskManagerAccessor;
    private const int MaxBufferSize = 500;
    private readonly Queue<LogEntry> _buffer = new();
    private readonly object _bufferLock = new();

    public ConsoleLogger(TaskLogRepository taskLogRepo, Talletix.Scripting.ScriptTaskManager taskManager)
        : this(taskLogRepo, () => taskManager) { }

    private ConsoleLogger(TaskLogRepository taskLogRepo, Func<Talletix.Scripting.ScriptTaskManager> taskManagerAccessor)
    {
        _taskLogRepo = taskLogRepo;
        _taskManagerAccessor = taskManagerAccessor;
    }

    /// <summary>Factory that resolves ScriptTaskManager lazily from the service provider.</summary>
    public static ConsoleLogger CreateLazy(TaskLogRepository taskLogRepo, IServiceProvider services)
        => new(taskLogRepo, () => (Talletix.Scripting.ScriptTaskManager?)services.GetService(typeof(Talletix.Scripting.ScriptTaskManager)));

    public event Action<LogEntry>? EntryLogged;

    public void Log(string level, string message)
    {
        Log(level, message, taskId: null);
    }

    public void Log(string level, string message, string? taskId)
    {
        // One timestamp is shared by the buffer entry and the stored task entry.
        var ts = DateTime.UtcNow;
        var entry = new LogEntry(level, message, ts);

        // Add to ring buffer
        lock (_bufferLock)
        {
            _buffer.Enqueue(entry);
            // Evicts oldest first, so the 501st entry removes the first.
            while (_buffer.Count > MaxBufferSize)
                _buffer.Dequeue();
        }

        // Raise event for subscribers
        EntryLogged?.Invoke(entry);

        // If taskId provided, also store in task log database
        if (taskId is not null)
        {
            var taskEntry = new TaskLogEntry
            {
                TaskId = taskId,
                Level = level,
                Message = message,
                Timestamp = ts
            };
            // A failed insert is swallowed, and the live append still runs.
            try { _taskLogRepo.Insert(taskEntry); }
            catch { /* best-effort -- never crash the caller */ }

            // Also append to live task log
            _taskManagerAccessor()?.AppendLog(taskId, taskEntry);
        }
    }

    public IReadOnlyList<LogEntry> GetRecentLogs(int count = 100)
    {
        lock (_bufferLock)
        {
            // Returns oldest-first; count 100 with 40 buffered yields all 40, and zero or negative
            // yields none.
            return _buffer.TakeLast(Math.Min(count, _buffer.Count)).ToList();
        }
    }
}
