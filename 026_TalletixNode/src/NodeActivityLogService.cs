/*
 * Keeps a bounded in-memory list of timestamped activity entries. Node code writes to it through
 * Info, Warn and Error, and events from the operational event bus reach it through a private
 * observer. Every write goes through Add, which appends under a lock, records the latest error
 * message in LastError, drops the oldest entries once the cap is passed, and then raises
 * EntryLogged. Readers get snapshot copies, so the list can be searched or shown while other
 * threads keep logging. Once disposed, the service ends its bus subscription and ignores further
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.Node;

public sealed class NodeActivityLogService : IDisposable
{
    /// <summary>
    /// Oldest entry at index 0 and newest at the end; guarded by _lock together with writes to
    /// LastError.
    /// </summary>
    private readonly List<NodeActivityEntry> _entries = new();
    private readonly object _lock = new();
    /// <summary>
    /// Fixed at construction and never below 10; Add trims the list back to this count.
    /// </summary>
    private readonly int _maxEntries;
    /// <summary>
    /// Null when the service is built without an event bus; Dispose releases it.
    /// </summary>
    private readonly IDisposable? _eventSubscription;
    private bool _disposed;

    public event Action<NodeActivityEntry>? EntryLogged;
    public string? LastError { get; private set; }

    /// <summary>
    /// Standalone buffer of 500 entries with no event bus feed.
    /// </summary>
    public NodeActivityLogService() : this(500)
    {
    }

    public NodeActivityLogService(IOperationalEventBus operationalEvents) : this(500)
    {
        _eventSubscription = operationalEvents.ObserveAll().Subscribe(new OperationalEventObserver(this));
    }

    /// <summary>
    /// The stored size is clamped to 50..10000 before the int constructor applies its own floor of
    /// 10, so a stored 20000 gives a cap of 10000.
    /// </summary>
    public NodeActivityLogService(IOperationalEventBus operationalEvents, IAppSettingsRepository settings)
        : this(Math.Clamp(settings.Get("NodeActivityLogBufferSize", 500), 50, 10000))
    {
        _eventSubscription = operationalEvents.ObserveAll().Subscribe(new OperationalEventObserver(this));
    }

    /// <summary>
    /// This size is not clamped here, so only the floor of 10 in the int constructor limits it.
    /// </summary>
    public NodeActivityLogService(IOperationalEventBus operationalEvents, INodeRuntimeSettingsStore settings)
        : this(settings.Load().ActivityLogBufferSize)
    {
        _eventSubscription = operationalEvents.ObserveAll().Subscribe(new OperationalEventObserver(this));
    }

    public NodeActivityLogService(int maxEntries)
    {
        // For example, 3 gives a cap of 10 and 800 stays 800.
        _maxEntries = Math.Max(10, maxEntries);
    }

    public IReadOnlyList<NodeActivityEntry> Entries
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while Add keeps
            // changing the list.
            lock (_lock) return _entries.ToList();
        }
    }

    /// <summary>
    /// The entries whose formatted line holds the query, ignoring case, so a search also hits
    /// times, levels and sources. A blank query returns every entry.
    /// </summary>
    public IReadOnlyList<NodeActivityEntry> Search(string? query) => Entries.Where(entry => Matches(entry, query)).ToList();

    /// <summary>
    /// The query is trimmed before matching, so surrounding spaces don't prevent a hit, and a null,
    /// empty or whitespace query matches any entry.
    /// </summary>
    public static bool Matches(NodeActivityEntry entry, string? query) =>
        string.IsNullOrWhiteSpace(query) || entry.Format().Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);

    public void Log(string message) => Info(message);
    public void Info(string message, string source = "Node") => Add("INFO", source, message);
    public void Warn(string message, string source = "Node") => Add("WARN", source, message);
    public void Error(string message, string source = "Node") => Add("ERROR", source, message);

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            // LastError is reset together with the entries, under the same lock.
            LastError = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the subscription is disposed, so a second call returns at once; Add checks
        // the same flag and drops any later writes.
        _disposed = true;
        _eventSubscription?.Dispose();
    }

    private void Add(string level, string source, string message)
    {
        if (_disposed)
        {
            return;
        }

        // The timestamp is taken before waiting on the lock and uses local time with its offset.
        var entry = new NodeActivityEntry(DateTimeOffset.Now, level, source, message);
        lock (_lock)
        {
            _entries.Add(entry);
            if (string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                LastError = message;
            }

            // Drops entries from the front, oldest first: with a cap of 500, the 501st entry
            // pushes out the first one.
            while (_entries.Count > _maxEntries)
            {
                _entries.RemoveAt(0);
            }
        }

        // Raised after leaving the lock, so subscriber code such as a UI update never runs while
        // other threads wait on the lock; handlers receive the same entry object that was stored.
        EntryLogged?.Invoke(entry);
    }

    /// <summary>
    /// Turns known bus events into log lines with a level and a source. Any other event type, and
    /// any task status change other than Failed or Cancelled, is dropped without an entry.
    /// </summary>
    private static void LogOperationalEvent(NodeActivityLogService log, IOperationalEvent evt)
    {
        switch (evt)
        {
            case WorkspaceOpenedEvent e:
                log.Info($"Workspace opened: {e.WorkspacePath}", "Workspace");
                break;
            case WorkspaceClosedEvent:
                log.Info("Workspace closed.", "Workspace");
                break;
            case ActiveWorkflowChangedEvent e:
                log.Info($"Active workflow: {e.WorkflowName ?? "global"}", "Workflow");
                break;
            case WorkerPoolStartedEvent e:
                log.Info($"Pool started: {e.QueueName} ({e.Concurrency} worker(s))", "Workers");
                break;
            case WorkerPoolStoppedEvent e:
                log.Info($"Pool stopped: {e.QueueName}", "Workers");
                break;
            case WorkerPoolPausedEvent:
                log.Info("Worker pools paused.", "Workers");
                break;
            case WorkerPoolResumedEvent:
                log.Info("Worker pools resumed.", "Workers");
                break;
            case WorkerItemFailedEvent e:
                log.Error($"Item failed in {e.QueueName}: {e.QueueItemId} ({e.Status}) {e.Error}", "Workers");
                break;
            case ScriptTaskStartedEvent e:
                log.Info($"Task started: {e.Name} ({e.TaskId})", "Tasks");
                break;
            case ScriptTaskStatusChangedEvent { Status: Scripting.ScriptTaskStatus.Failed } e:
                log.Error($"Task failed: {e.Name} ({e.TaskId}) {e.Error}", "Tasks");
                break;
            case ScriptTaskStatusChangedEvent { Status: Scripting.ScriptTaskStatus.Cancelled } e:
                log.Warn($"Task cancelled: {e.Name} ({e.TaskId})", "Tasks");
                break;
        }
    }

    private sealed class OperationalEventObserver : IObserver<IOperationalEvent>
    {
        private readonly NodeActivityLogService _log;

        public OperationalEventObserver(NodeActivityLogService log)
        {
            _log = log;
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// A failed subscription is logged as a warning under the default Node source instead of
        /// being thrown.
        /// </summary>
        public void OnError(Exception error)
        {
            _log.Warn($"Operational event subscription failed: {error.Message}");
        }

        /// <summary>
        /// Each event passes through LogOperationalEvent and then Add, on the thread that delivered
        /// it.
        /// </summary>
        public void OnNext(IOperationalEvent value)
        {
            LogOperationalEvent(_log, value);
        }
    }
}
