namespace Talletix.Services;

using Talletix.Data;

/// <summary>
/// Auto-mode adapter: wraps the script <see cref="IScriptQueueRepository"/> (process-local
/// LiteDB) as an <see cref="IQueueSource"/> so the Queue Browser's unified layer works
/// transparently for both automation (Auto) and operational (Manual) queues.
/// </summary>
public class LocalQueueSource : IQueueSource, IQueueSourceDiagnostics
{
    private readonly IScriptQueueRepository _repo;
    private readonly string _queueName;

    public LocalQueueSource(IScriptQueueRepository repo, string queueName)
    {
        _repo = repo;
        _queueName = queueName;
    }

    /// <summary>
    /// Only the first 1000 entries are listed. The entry id is left empty here, so rows from
    /// ListAsync cannot drive Commit, Release or Abort by EntryId.
    /// </summary>
    public Task<List<QueueItemRow>> ListAsync() =>
        Task.Run(() => _repo.List(_queueName, 0, 1000)
            .Select(item => QueueViewSyncService.CreateRow("", item)).ToList());

    public Task<int> CountAsync() => Task.Run(() => _repo.Count(_queueName));

    public Task<IReadOnlyDictionary<string, int>> CountByStateAsync() =>
        Task.Run<IReadOnlyDictionary<string, int>>(() => _repo.CountByState(_queueName));

    /// <summary>
    /// Only dequeued rows carry the real entry id returned by the repository.
    /// </summary>
    public Task<QueueItemRow?> DequeueAsync() => Task.Run(() =>
    {
        // Claims with the queue's own strategy.
        var result = _repo.Dequeue(_queueName);
        // The cast gives the lambda a nullable result type, so both branches compile to
        // Task<QueueItemRow?>.
        if (result == null) return (QueueItemRow?)null;
        var (id, item) = result.Value;
        return QueueViewSyncService.CreateRow(id, item);
    });

    public Task CommitAsync(QueueItemRow item) => Task.Run(() => _repo.Commit(item.EntryId));

    /// <summary>
    /// The reason argument is accepted for the interface but not passed to the repository.
    /// </summary>
    public Task ReleaseAsync(QueueItemRow item, string? reason = null) => Task.Run(() => _repo.Release(item.EntryId));

    public Task AbortAsync(QueueItemRow item, string? error = null) => Task.Run(() => _repo.Abort(item.EntryId, error));
}
