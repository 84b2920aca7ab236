/*
 * Builds per-workspace repositories and the search service from paths, handing the optional event
 * bus to the queue and workflow ledger. The queue gets a strategy-resolution callback only when a
 * registry was supplied. Resolution prefers a registered live instance; otherwise it wraps the
 * registry's script text, inline or read from a file, in a scripted strategy cached by name.
 * Dispose releases the cached strategies.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Talletix.Data;
using Talletix.Scripting;
using StratQueue;

namespace Talletix.Services;

public class WorkspaceServiceFactory : IWorkspaceServiceFactory, IDisposable
{
    private readonly StrategyRegistry? _strategyRegistry;
    private readonly IOperationalEventBus? _operationalEvents;
    private readonly ConcurrentDictionary<string, ScriptedDequeueStrategy> _cachedStrategies = new();

    public WorkspaceServiceFactory(StrategyRegistry? strategyRegistry = null, IOperationalEventBus? operationalEvents = null)
    {
        _strategyRegistry = strategyRegistry;
        _operationalEvents = operationalEvents;
    }

    public IScriptStoreRepository CreateStore(string dbPath) => new ScriptStoreRepository(dbPath);

    public IScriptQueueRepository CreateQueue(string dbPath) => new ScriptQueueRepository(
        dbPath,
        _strategyRegistry is null ? null : ResolveCustomStrategy,
        _operationalEvents);

    public ISearchIndexService CreateSearch(string indexPath) => new SearchIndexService(indexPath);

    public IWorkflowLedgerRepository CreateWorkflowLedger(
        string dbPath,
        IWorkflowLedgerTransitionValidator? transitionValidator = null) => new WorkflowLedgerRepository(
            dbPath,
            transitionValidator,
            _operationalEvents);

    public ICapturedResultRepository CreateCapturedResults(string dbPath) => new CapturedResultRepository(dbPath);

    public IOperationsRepository CreateOperations(string dbPath) => new OperationsRepository(dbPath);

    private IDequeueStrategy? ResolveCustomStrategy(string name)
    {
        if (_strategyRegistry is null) return null;
        // A live instance registered under the name wins over any script entry, and it is neither
        // cached nor disposed by this factory.
        if (_strategyRegistry.TryGetInstance(name, out var instance) && instance is not null) return instance;
        if (!_strategyRegistry.TryGet(name, out var entry) || entry is null) return null;
        // A file-kind entry is read from disk only on first resolution, so later edits to that
        // file are not picked up.
        return _cachedStrategies.GetOrAdd(name, _ => new ScriptedDequeueStrategy(
            entry.Kind == StrategyRegistry.StrategyKind.File ? File.ReadAllText(entry.Value) : entry.Value));
    }

    public void Dispose()
    {
        foreach (var strategy in _cachedStrategies.Values)
        {
            strategy.Dispose();
        }
        // After clearing, a later resolution builds a fresh strategy instead of returning a
        // disposed one.
        _cachedStrategies.Clear();
    }
}
