// Stand-in for the StratQueue library: a dequeue strategy written as a JavaScript script.
using System.Text.Json;
using Microsoft.ClearScript.V8;

namespace StratQueue;

/// <summary>
/// Runs a script that defines <c>selectNext(state, context)</c> and returns the id of the pending
/// item to serve next (or null for none). state holds groupKeys, pendingCount and pending (items
/// with id, priority, groupKey, attempts, enqueuedAt, payload); context holds queueName,
/// lastGroupKey and now. The script is compiled once; calls are serialized.
/// </summary>
public sealed class ScriptedDequeueStrategy : IDequeueStrategy, IDisposable
{
    private readonly V8ScriptEngine _engine = new();
    private readonly object _gate = new();

    public ScriptedDequeueStrategy(string script)
    {
        _engine.Execute(script);
        if (_engine.Evaluate("typeof selectNext") as string != "function")
        {
            _engine.Dispose();
            throw new ArgumentException("A scripted dequeue strategy must define a selectNext(state, context) function.");
        }
    }

    public QueueItem? SelectNext(QueueState state, DequeueContext context)
    {
        var pending = state.PendingByPriority.Values.SelectMany(items => items).ToList();
        var stateJson = JsonSerializer.Serialize(new
        {
            groupKeys = state.GroupKeys,
            pendingCount = state.PendingCount,
            pending = pending.Select(item => new
            {
                id = item.Id,
                priority = item.Priority,
                groupKey = item.GroupKey,
                attempts = item.Attempts,
                enqueuedAt = item.EnqueuedAt.ToString("o"),
                payload = item.Payload
            })
        });
        var contextJson = JsonSerializer.Serialize(new
        {
            queueName = context.QueueName,
            lastGroupKey = context.LastGroupKey,
            now = context.Now.ToString("o")
        });

        object? selected;
        lock (_gate)
        {
            selected = _engine.Evaluate($"(function(){{ var r = selectNext({stateJson}, {contextJson}); return r == null ? null : String(r); }})()");
        }
        return selected is string id ? pending.FirstOrDefault(item => item.Id == id) : null;
    }

    public void Dispose() => _engine.Dispose();
}
