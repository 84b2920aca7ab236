using Talletix.Data;

namespace Talletix.Scripting;

public sealed partial class ScriptTask
{
    private const int MaxRecentLogs = 500;
    private readonly Queue<TaskLogEntry> _recentLogs = new();

    /// <summary>The newest log lines of this task (up to 500), oldest first.</summary>
    public IReadOnlyList<TaskLogEntry> RecentLogs { get { lock (_recentLogs) return _recentLogs.ToList(); } }

    public event Action<TaskLogEntry>? LogAdded;

    internal void AddLog(TaskLogEntry entry)
    {
        lock (_recentLogs)
        {
            _recentLogs.Enqueue(entry);
            while (_recentLogs.Count > MaxRecentLogs) _recentLogs.Dequeue();
        }
        LogAdded?.Invoke(entry);
    }
}

public sealed partial class ScriptTaskManager
{
    /// <summary>Adds a log line to a task's live log; unknown tasks are ignored.</summary>
    public void AppendLog(string taskId, TaskLogEntry entry)
    {
        if (!_tasks.TryGetValue(taskId, out var task)) return;
        task.AddLog(entry);
        _events?.Publish(new ScriptTaskLogAddedEvent(taskId, entry.Level, entry.Message));
    }
}
