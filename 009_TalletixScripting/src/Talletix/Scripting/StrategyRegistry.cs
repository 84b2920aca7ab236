using System.Collections.Concurrent;
using StratQueue;

namespace Talletix.Scripting;

/// <summary>
/// Named custom dequeue strategies for workspace queues: ready instances, or scripts given inline
/// or as a file path that the queue factory compiles on first use.
/// </summary>
public sealed class StrategyRegistry
{
    public enum StrategyKind { Inline, File }

    public sealed record Entry(StrategyKind Kind, string Value);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IDequeueStrategy> _instances = new(StringComparer.OrdinalIgnoreCase);

    public void Register(string name, StrategyKind kind, string value) => _entries[name] = new Entry(kind, value);

    public void RegisterInstance(string name, IDequeueStrategy strategy) => _instances[name] = strategy;

    public bool Unregister(string name) => _entries.TryRemove(name, out _) | _instances.TryRemove(name, out _);

    public IReadOnlyCollection<string> Names => _entries.Keys.Union(_instances.Keys, StringComparer.OrdinalIgnoreCase).ToList();

    public bool TryGet(string name, out Entry? entry) => _entries.TryGetValue(name, out entry);

    public bool TryGetInstance(string name, out IDequeueStrategy? instance) => _instances.TryGetValue(name, out instance);
}
