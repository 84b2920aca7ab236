/*
 * Sorts spooled binary record files that may be too large for memory, using an external merge
 * sort. Each Sort method reads the input in chunks of at most SortChunkRecords records, sorts each
 * chunk in memory and writes it to a numbered file in chunkDirectory. It then k-way merges those
 * chunk files through a PriorityQueue into outputPath. File facts, pack assignments and catalog
 * records each follow this same pipeline; facts take a caller-supplied comparer, while the other
 * two are fixed to path order. The two comparers at the end are fact orderings that can be passed
 * to SortFacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

internal static class WorkspaceRevisionReleaseSpool
{
    /// <summary>
    /// Caps how many records are buffered in memory per chunk; for example, 20,000 input facts
    /// become chunks of 8192, 8192 and 3616 records in facts-000000.bin, facts-000001.bin and
    /// facts-000002.bin.
    /// </summary>
    public const int SortChunkRecords = 8192;

    /// <summary>
    /// All readers and writers for chunk and output files are built through these factories, so
    /// sorting and merging share one construction path per record kind.
    /// </summary>
    public static WorkspaceRevisionReleaseFactWriter CreateFactWriter(string path) => new(path);

    public static WorkspaceRevisionReleaseFactReader OpenFactReader(string path) => new(path);

    public static WorkspaceRevisionReleaseAssignmentWriter CreateAssignmentWriter(string path) => new(path);

    public static WorkspaceRevisionReleaseAssignmentReader OpenAssignmentReader(string path) => new(path);

    public static WorkspaceRevisionReleaseCatalogRecordWriter CreateCatalogRecordWriter(string path) => new(path);

    public static WorkspaceRevisionReleaseCatalogRecordReader OpenCatalogRecordReader(string path) => new(path);

    public static WorkspaceRevisionReleaseCatalogNodeWriter CreateCatalogNodeWriter(string path) => new(path);

    public static WorkspaceRevisionReleaseCatalogNodeReader OpenCatalogNodeReader(string path) => new(path);

    /// <summary>
    /// Returns outputPath once the merge finishes; with empty input no chunk files are made and the
    /// merge still opens an output writer but writes nothing to it.
    /// </summary>
    public static string SortFacts(
        string inputPath,
        string outputPath,
        string chunkDirectory,
        IComparer<WorkspaceRevisionReleaseFileFact> comparer,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(chunkDirectory);
        var chunkPaths = new List<string>();
        using (var reader = OpenFactReader(inputPath))
            while (true)
            {
                // Cancellation is checked once per chunk here and once per record during the
                // merge.
                cancellationToken.ThrowIfCancellationRequested();
                var buffer = new List<WorkspaceRevisionReleaseFileFact>(SortChunkRecords);
                // Filling stops either at the chunk limit or when the reader reports no further
                // records.
                while (buffer.Count < SortChunkRecords && reader.TryRead(out var fact))
                    buffer.Add(fact);
                // An empty buffer means the input is exhausted, because any final partial chunk
                // was written in the previous pass.
                if (buffer.Count == 0)
                    break;
                // List.Sort is not stable, so records the comparer ranks equal may swap within a
                // chunk; only ties across chunks get a fixed order, from the merge.
                buffer.Sort(comparer);
                // The counter is the number of chunks already written, so names are unique within
                // a call, and the six-digit padding keeps them in creation order when listed by
                // name.
                var chunked = Path.Combine(chunkDirectory, $"facts-{chunkPaths.Count:D6}.bin");
                // The writer is disposed before the path is recorded, so each chunk file is
                // complete before the merge reopens it.
                using (var writer = CreateFactWriter(chunked))
                {
                    foreach (var fact in buffer)
                        writer.Write(fact);
                }
                chunkPaths.Add(chunked);
            }
        // The merge must use the same comparer as the chunk sort, because it assumes every chunk
        // is already ordered by it.
        MergeFacts(chunkPaths, outputPath, comparer, cancellationToken);
        return outputPath;
    }

    /// <summary>
    /// Same chunk-and-merge pipeline as SortFacts, with the order fixed to the assignment path
    /// comparer.
    /// </summary>
    public static string SortAssignmentsByPath(
        string inputPath,
        string outputPath,
        string chunkDirectory,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(chunkDirectory);
        var chunkPaths = new List<string>();
        using (var reader = OpenAssignmentReader(inputPath))
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var buffer = new List<WorkspaceRevisionReleasePackAssignment>(SortChunkRecords);
                while (buffer.Count < SortChunkRecords && reader.TryRead(out var assignment))
                    buffer.Add(assignment);
                if (buffer.Count == 0)
                    break;
                buffer.Sort(WorkspaceRevisionReleasePackAssignmentPathComparer.Instance);
                var chunked = Path.Combine(chunkDirectory, $"assignments-{chunkPaths.Count:D6}.bin");
                using (var writer = CreateAssignmentWriter(chunked))
                {
                    foreach (var assignment in buffer)
                        writer.Write(assignment);
                }
                chunkPaths.Add(chunked);
            }
        MergeAssignments(chunkPaths, outputPath, cancellationToken);
        return outputPath;
    }

    /// <summary>
    /// Same chunk-and-merge pipeline as SortFacts, with the order fixed to the catalog record path
    /// comparer.
    /// </summary>
    public static string SortCatalogRecordsByPath(
        string inputPath,
        string outputPath,
        string chunkDirectory,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(chunkDirectory);
        var chunkPaths = new List<string>();
        using (var reader = OpenCatalogRecordReader(inputPath))
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var buffer = new List<WorkspaceRevisionCatalogRecord>(SortChunkRecords);
                while (buffer.Count < SortChunkRecords && reader.TryRead(out var record))
                    buffer.Add(record);
                if (buffer.Count == 0)
                    break;
                buffer.Sort(WorkspaceRevisionReleaseCatalogRecordPathComparer.Instance);
                var chunked = Path.Combine(chunkDirectory, $"catalog-{chunkPaths.Count:D6}.bin");
                using (var writer = CreateCatalogRecordWriter(chunked))
                {
                    foreach (var record in buffer)
                        writer.Write(record);
                }
                chunkPaths.Add(chunked);
            }
        MergeCatalogRecords(chunkPaths, outputPath, cancellationToken);
        return outputPath;
    }

    /// <summary>
    /// The queue holds at most one pending fact per chunk; the smallest is dequeued and written,
    /// then refilled from the same reader. For chunks A=[1,4] and B=[2,3], it starts with {1@0,
    /// 2@1} and writes 1, 2, 3, 4, refilling after each write.
    /// </summary>
    private static void MergeFacts(
        IReadOnlyList<string> chunks,
        string outputPath,
        IComparer<WorkspaceRevisionReleaseFileFact> comparer,
        CancellationToken cancellationToken)
    {
        // Every chunk reader stays open for the whole merge, so the number of open files equals
        // the chunk count.
        var readers = chunks.Select(OpenFactReader).ToArray();
        try
        {
            // The element is the reader index, so the dequeued index tells which chunk to refill
            // from.
            var priority = new PriorityQueue<int, FactPriority>(new FactPriorityComparer(comparer));
            for (var index = 0; index < readers.Length; index++)
                if (readers[index].TryRead(out var first))
                    priority.Enqueue(index, new FactPriority(first, index));
            // The output writer belongs to the try block, so it is disposed before the finally
            // block closes the chunk readers.
            using var writer = CreateFactWriter(outputPath);
            while (priority.TryDequeue(out var index, out var item))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(item.Fact);
                if (readers[index].TryRead(out var next))
                    priority.Enqueue(index, new FactPriority(next, index));
            }
        }
        finally
        {
            // Readers are disposed even when cancellation or a write throws partway through the
            // merge.
            foreach (var reader in readers)
                reader.Dispose();
        }
    }

    /// <summary>
    /// Same merge as MergeFacts for pack assignments ordered by path.
    /// </summary>
    private static void MergeAssignments(
        IReadOnlyList<string> chunks,
        string outputPath,
        CancellationToken cancellationToken)
    {
        var readers = chunks.Select(OpenAssignmentReader).ToArray();
        try
        {
            var priority = new PriorityQueue<int, AssignmentPriority>(AssignmentPriorityComparer.Instance);
            for (var index = 0; index < readers.Length; index++)
                if (readers[index].TryRead(out var first))
                    priority.Enqueue(index, new AssignmentPriority(first, index));
            using var writer = CreateAssignmentWriter(outputPath);
            while (priority.TryDequeue(out var index, out var item))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(item.Assignment);
                if (readers[index].TryRead(out var next))
                    priority.Enqueue(index, new AssignmentPriority(next, index));
            }
        }
        finally
        {
            foreach (var reader in readers)
                reader.Dispose();
        }
    }

    /// <summary>
    /// Same merge as MergeFacts for catalog records ordered by path.
    /// </summary>
    private static void MergeCatalogRecords(
        IReadOnlyList<string> chunks,
        string outputPath,
        CancellationToken cancellationToken)
    {
        var readers = chunks.Select(OpenCatalogRecordReader).ToArray();
        try
        {
            var priority = new PriorityQueue<int, CatalogRecordPriority>(CatalogRecordPriorityComparer.Instance);
            for (var index = 0; index < readers.Length; index++)
                if (readers[index].TryRead(out var first))
                    priority.Enqueue(index, new CatalogRecordPriority(first, index));
            using var writer = CreateCatalogRecordWriter(outputPath);
            while (priority.TryDequeue(out var index, out var item))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(item.Record);
                if (readers[index].TryRead(out var next))
                    priority.Enqueue(index, new CatalogRecordPriority(next, index));
            }
        }
        finally
        {
            foreach (var reader in readers)
                reader.Dispose();
        }
    }

    /// <summary>
    /// Pairs a pending fact with the index of the chunk reader it came from.
    /// </summary>
    private sealed record FactPriority(WorkspaceRevisionReleaseFileFact Fact, int ReaderIndex);

    /// <summary>
    /// Equal facts are ordered by reader index, so ties leave in chunk order and the merged output
    /// is deterministic for given chunks; a null priority sorts first.
    /// </summary>
    private sealed class FactPriorityComparer(IComparer<WorkspaceRevisionReleaseFileFact> comparer) : IComparer<FactPriority>
    {
        public int Compare(FactPriority? left, FactPriority? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            var factComparison = comparer.Compare(left.Fact, right.Fact);
            return factComparison == 0 ? left.ReaderIndex.CompareTo(right.ReaderIndex) : factComparison;
        }
    }

    private sealed record AssignmentPriority(WorkspaceRevisionReleasePackAssignment Assignment, int ReaderIndex);

    /// <summary>
    /// Assignment version of FactPriorityComparer, with the path comparer built in instead of
    /// passed in.
    /// </summary>
    private sealed class AssignmentPriorityComparer : IComparer<AssignmentPriority>
    {
        public static AssignmentPriorityComparer Instance { get; } = new();

        public int Compare(AssignmentPriority? left, AssignmentPriority? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            var assignmentComparison = WorkspaceRevisionReleasePackAssignmentPathComparer.Instance.Compare(
                left.Assignment,
                right.Assignment);
            return assignmentComparison == 0
                ? left.ReaderIndex.CompareTo(right.ReaderIndex)
                : assignmentComparison;
        }
    }

    private sealed record CatalogRecordPriority(WorkspaceRevisionCatalogRecord Record, int ReaderIndex);

    /// <summary>
    /// Catalog record version of FactPriorityComparer, with the path comparer built in.
    /// </summary>
    private sealed class CatalogRecordPriorityComparer : IComparer<CatalogRecordPriority>
    {
        public static CatalogRecordPriorityComparer Instance { get; } = new();

        public int Compare(CatalogRecordPriority? left, CatalogRecordPriority? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            var recordComparison = WorkspaceRevisionReleaseCatalogRecordPathComparer.Instance.Compare(
                left.Record,
                right.Record);
            return recordComparison == 0
                ? left.ReaderIndex.CompareTo(right.ReaderIndex)
                : recordComparison;
        }
    }
}

/// <summary>
/// Orders facts by Path alone using the portable canonical comparer, with null before non-null.
/// </summary>
internal sealed class WorkspaceRevisionReleaseFileFactPathComparer : IComparer<WorkspaceRevisionReleaseFileFact>
{
    public static WorkspaceRevisionReleaseFileFactPathComparer Instance { get; } = new();

    public int Compare(WorkspaceRevisionReleaseFileFact? left, WorkspaceRevisionReleaseFileFact? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        return WorkspaceRevisionPortablePath.CanonicalComparer.Compare(left.Path, right.Path);
    }
}

/// <summary>
/// Compares SemanticGroupKey ordinally first, so "B" sorts before "a"; only facts whose keys are
/// equal fall back to canonical path order.
/// </summary>
internal sealed class WorkspaceRevisionReleaseFileFactSemanticComparer : IComparer<WorkspaceRevisionReleaseFileFact>
{
    public static WorkspaceRevisionReleaseFileFactSemanticComparer Instance { get; } = new();

    public int Compare(WorkspaceRevisionReleaseFileFact? left, WorkspaceRevisionReleaseFileFact? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        var semanticComparison = StringComparer.Ordinal.Compare(left.SemanticGroupKey, right.SemanticGroupKey);
        return semanticComparison == 0
            ? WorkspaceRevisionPortablePath.CanonicalComparer.Compare(left.Path, right.Path)
            : semanticComparison;
    }
}
