/*
 * Builds a per-queue snapshot of item counts by state from a script queue repository. Build first
 * resolves the queue names, then asks the repository for counts once per name, keeping the sorted
 * order, and maps three states into one row each.
 */
using System;
using System.Collections.Generic;
using Talletix.Data;
using System.Linq;
using System.Threading;

namespace Talletix.Services;

public static class QueueInventorySnapshotBuilder
{
    public static IReadOnlyList<string> ResolveQueueNames(
        IScriptQueueRepository repository,
        IEnumerable<string>? additionalQueueNames = null)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // Repository names come before the extras, so when names differ only by case, Distinct
        // keeps the repository's spelling; blank names are dropped before deduplication.
        return repository
            .GetQueueNames()
            .Concat(additionalQueueNames ?? [])
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<QueueInventorySnapshotRow> Build(
        IScriptQueueRepository repository,
        IEnumerable<string>? additionalQueueNames = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        IReadOnlyList<string> queueNames = ResolveQueueNames(repository, additionalQueueNames);
        List<QueueInventorySnapshotRow> rows = new(queueNames.Count);
        foreach (string queueName in queueNames)
        {
            // Checked before each repository call, so cancelling throws and discards the rows
            // already built.
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyDictionary<string, int> counts = repository.CountByState(queueName);
            rows.Add(new QueueInventorySnapshotRow(
                queueName,
                Count(counts, "Pending"),
                Count(counts, "CheckedOut"),
                Count(counts, "DeadLetter")));
        }

        return rows;
    }

    /// <summary>
    /// A state missing from the dictionary counts as zero, so counts holding only Pending=3 give a
    /// row of 3, 0, 0.
    /// </summary>
    private static int Count(IReadOnlyDictionary<string, int> counts, string state)
        => counts.TryGetValue(state, out int count) ? count : 0;
}
