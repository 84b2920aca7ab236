namespace Talletix.Services;

/// <summary>
/// A queue the Queue Browser shows and works: the workspace's own queue (LocalQueueSource) or one
/// reached through consumer scripts (ExternalQueueSource).
/// </summary>
public interface IQueueSource
{
    Task<List<QueueItemRow>> ListAsync();
    Task<int> CountAsync();
    /// <summary>Claims the next item, or null when the queue is empty.</summary>
    Task<QueueItemRow?> DequeueAsync();
    Task CommitAsync(QueueItemRow item);
    Task ReleaseAsync(QueueItemRow item, string? reason = null);
    Task AbortAsync(QueueItemRow item, string? error = null);
}

/// <summary>Extra read-outs a source may offer: item counts per state.</summary>
public interface IQueueSourceDiagnostics
{
    Task<IReadOnlyDictionary<string, int>> CountByStateAsync();
}
