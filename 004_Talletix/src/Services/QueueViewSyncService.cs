namespace Talletix.Services;

using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Windows.Threading;
using Talletix.Data;

/// <summary>
/// Polls a <see cref="IQueueSource"/> on a configurable interval and keeps an
/// <see cref="ObservableCollection{T}"/> in sync, so the Queue Browser's DataGrid
/// refreshes without flicker. The diff runs on the UI thread; the source call runs
/// on a background thread.
/// </summary>
public class QueueViewSyncService : IDisposable
{
    private readonly IQueueSource _source;
    private readonly Dispatcher _dispatcher;
    private IDisposable? _subscription;
    private bool _disposed = false;

    public ObservableCollection<QueueItemRow> Items { get; } = new();

    public QueueViewSyncService(IQueueSource source, Dispatcher dispatcher)
    {
        _source = source;
        _dispatcher = dispatcher;
    }

    /// <summary>Start polling every <paramref name="pollIntervalMs"/> ms. Clears existing items when started. Safe to call multiple times to restart with a new interval.</summary>
    public void Start(int pollIntervalMs = 2000)
    {
        // Stop existing subscription (this also clears Items) so Start can safely restart.
        Stop();

        // The first poll runs immediately rather than waiting a full interval.
        // Each later poll starts one interval after the previous one finishes, so polls never overlap.
        _subscription = Observable
            .FromAsync(() => PollQueueAsync())
            .Concat(Observable.Timer(TimeSpan.FromMilliseconds(pollIntervalMs)).IgnoreElements().Select(_ => new List<QueueItemRow>()))
            .Repeat()
            .ObserveOn(new SynchronizationContextScheduler(new DispatcherSynchronizationContext(_dispatcher)))
            .Subscribe(entries => DiffAndUpdate(entries));
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
        Items.Clear();
    }

    /// <summary>Remove a specific row by EntryId from the displayed collection (e.g. after ack/requeue/DLQ).</summary>
    public void RemoveById(string entryId)
    {
        var existing = Items.FirstOrDefault(i => i.EntryId == entryId);
        if (existing != null)
            Items.Remove(existing);
    }

    /// <summary>
    /// Errors are swallowed so the stream never terminates. A failed poll yields an empty list,
    /// which clears every row on the next diff.
    /// </summary>
    private async Task<List<QueueItemRow>> PollQueueAsync()
    {
        try
        {
            return await _source.ListAsync();
        }
        catch
        {
            return new List<QueueItemRow>();
        }
    }

    /// <summary>Diff incoming items against the current collection: add new, update changed, remove stale.</summary>
    private void DiffAndUpdate(List<QueueItemRow> incoming)
    {
        // Duplicate EntryIds in incoming collapse here; rows sharing an empty id are treated as a
        // single entry.
        var incomingIds = new HashSet<string>(incoming.Select(e => e.EntryId));
        var existingIds = new HashSet<string>(Items.Select(i => i.EntryId));

        // Remove items no longer present.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            if (!incomingIds.Contains(Items[i].EntryId))
                Items.RemoveAt(i);
        }

        // Add or update.
        foreach (var row in incoming)
        {
            // existingIds is a snapshot taken before removals, which is fine because removed ids
            // are by definition absent from incoming.
            if (!existingIds.Contains(row.EntryId))
            {
                Items.Add(row);
            }
            else
            {
                var existing = Items.FirstOrDefault(i => i.EntryId == row.EntryId);
                // A change to JsonData, State, Attempts or Priority triggers replacement.
                if (existing != null && (existing.JsonData != row.JsonData
                    || !Equals(existing.State, row.State)
                    || !Equals(existing.Attempts, row.Attempts)
                    || !Equals(existing.Priority, row.Priority)))
                {
                    // Replace in-place so the DataGrid keeps its scroll position.
                    var idx = Items.IndexOf(existing);
                    Items[idx] = row;
                }
            }
        }
    }

    internal static QueueItemRow CreateRow(string id, QueueItem item)
    {
        var row = new QueueItemRow
        {
            EntryId = id,
            JsonData = item.JsonData,
            State = item.State,
            Priority = item.Priority,
            Attempts = item.Attempts,
            MaxRetries = item.MaxRetries,
            GroupKey = item.GroupKey,
            EnqueuedAt = item.EnqueuedAt,
        };
        try
        {
            // Numbers become long when they fit, otherwise double: 42 gives 42L, and 1.5 gives
            // 1.5. Objects and arrays are kept as raw JSON text.
            using var doc = System.Text.Json.JsonDocument.Parse(item.JsonData);
            foreach (var prop in doc.RootElement.EnumerateObject())
                row.Fields[prop.Name] = prop.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => prop.Value.GetString(),
                    System.Text.Json.JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Null => null,
                    _ => (object?)prop.Value.GetRawText(),
                };
        }
        catch { }
        return row;
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            Stop();
            _disposed = true;
        }
    }
}
