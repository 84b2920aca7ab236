/*
 * Plans how ordered file facts from a spool are grouped into content packs or standalone blobs,
 * and scores two grouping strategies by how many bytes a set of modeled closures would have to
 * fetch. VisitUnits is the single grouping pass: it streams the facts, decides where each unit
 * ends, and hands every finished unit to a callback. WriteAssignments uses that pass to write one
 * assignment row per file, tagged with a sequential unit id and the unit's stored size.
 * CompareAndSelect then reads back one assignment file per strategy and measures each against the
 * closures. Every aggregate goes through an overflow-checked add that raises a release error
 * instead of wrapping.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Enterprise.Release;

/// <summary>
/// Totals from one WriteAssignments run; ArtifactCount holds the number of units, meaning packs
/// plus standalone blobs, not the number of files.
/// </summary>
internal sealed record WorkspaceRevisionReleasePackingPlanStats(
    string Strategy,
    long ArtifactCount,
    long ContentPackCount,
    long StandaloneBlobCount,
    long ExpandedBytes,
    long StoredBytes);

/// <summary>
/// Per-strategy scores from Measure, summed or maximised over all modeled closures.
/// </summary>
internal sealed record WorkspaceRevisionReleasePackingMeasurement(
    string Strategy,
    long ArtifactCount,
    long TotalModeledSelectedBytes,
    long TotalModeledFetchedBytes,
    long LargestModeledClosureBytes,
    decimal MaximumAmplificationRatio);

/// <summary>
/// Winning strategy name, together with both measurements so callers can report the comparison.
/// </summary>
internal sealed record WorkspaceRevisionReleasePackingSelection(
    string Strategy,
    WorkspaceRevisionReleasePackingMeasurement PathSorted,
    WorkspaceRevisionReleasePackingMeasurement SemanticLocal);

internal static class WorkspaceRevisionReleasePackingEngine
{
    /// <summary>
    /// Hard cap on a pack's stored size, header included, equal to 8 MiB; it also sets the
    /// threshold above which a single file must be stored standalone.
    /// </summary>
    private const long ContentPackMaximumStoredBytes = 8_388_608L;
    private const int ContentPackMaximumArtifactCount = 512;
    /// <summary>
    /// Soft per-pack limits used to end a group early; they are tighter than the hard caps, at 128
    /// files and 2 MiB.
    /// </summary>
    private const int ModeledClosureArtifactBudget = 128;
    private const long ModeledClosureExpandedBytesBudget = 2_097_152L;

    /// <summary>
    /// Fixed per-pack overhead: a 4-byte field, the UTF-8 length of the pack identifier string, and
    /// a 4-byte int.
    /// </summary>
    private static readonly long PackHeaderBytes = checked(
        4 +
        Encoding.UTF8.GetByteCount("talletix.enterprise.workspace-revision.mvp.content-pack") +
        sizeof(int));

    public static WorkspaceRevisionReleasePackingPlanStats WriteAssignments(
        string orderedFactsPath,
        string outputPath,
        string strategy,
        CancellationToken cancellationToken)
    {
        // Captured and mutated by the callback below; nextUnitId doubles as the count of units
        // emitted.
        long nextUnitId = 0L;
        long contentPackCount = 0L;
        long standaloneBlobCount = 0L;
        long expandedBytes = 0L;
        long storedBytes = 0L;
        using WorkspaceRevisionReleaseAssignmentWriter writer =
            WorkspaceRevisionReleaseSpool.CreateAssignmentWriter(outputPath);

        VisitUnits(
            orderedFactsPath,
            strategy,
            (facts, standalone, unitStoredBytes) =>
            {
                foreach (WorkspaceRevisionReleaseFileFact fact in facts)
                {
                    // Every file in a unit records the same unit id and the unit's full stored
                    // size, which is what lets Measure charge a whole unit once per closure.
                    writer.Write(new WorkspaceRevisionReleasePackAssignment(
                        fact.Path,
                        fact.Length,
                        nextUnitId,
                        unitStoredBytes));
                    expandedBytes = CheckedAdd(expandedBytes, fact.Length);
                }

                if (standalone)
                {
                    standaloneBlobCount = CheckedAdd(standaloneBlobCount, 1L);
                }
                else
                {
                    contentPackCount = CheckedAdd(contentPackCount, 1L);
                }

                storedBytes = CheckedAdd(storedBytes, unitStoredBytes);
                nextUnitId = CheckedAdd(nextUnitId, 1L);
            },
            cancellationToken);

        return new WorkspaceRevisionReleasePackingPlanStats(
            strategy,
            nextUnitId,
            contentPackCount,
            standaloneBlobCount,
            expandedBytes,
            storedBytes);
    }

    /// <summary>
    /// Emits units in input order, so assignment order follows the facts file. The callback
    /// receives the files, whether the unit is standalone, and its stored byte count.
    /// </summary>
    public static void VisitUnits(
        string orderedFactsPath,
        string strategy,
        Action<IReadOnlyList<WorkspaceRevisionReleaseFileFact>, bool, long> visit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(visit);
        if (strategy != "path-sorted" && strategy != "kind-role-dependency-local")
        {
            throw ReleaseError(
                "release-pack-strategy-invalid",
                "The packing strategy is not part of the release contract.");
        }

        using WorkspaceRevisionReleaseFactReader reader =
            WorkspaceRevisionReleaseSpool.OpenFactReader(orderedFactsPath);
        // Reused buffer for the open pack; FlushCurrent hands out a copy and then clears it.
        List<WorkspaceRevisionReleaseFileFact> current = new(capacity: 128);
        long currentBytes = PackHeaderBytes;
        string? currentGroup = null;
        while (reader.TryRead(out WorkspaceRevisionReleaseFileFact fact))
        {
            cancellationToken.ThrowIfCancellationRequested();
            long entryBytes = PackEntryStoredBytes(fact);
            // A file that could not fit even an empty pack closes the open pack first, so output
            // order stays intact. It is then emitted alone with the file length as its stored
            // size, not the entry size.
            if (CheckedAdd(PackHeaderBytes, entryBytes) >
                ContentPackMaximumStoredBytes)
            {
                FlushCurrent(current, currentBytes, visit);
                currentBytes = PackHeaderBytes;
                currentGroup = null;
                if (!fact.StandaloneBlobAllowed)
                {
                    throw ReleaseError(
                        "release-pack-standalone-kind-denied",
                        "A file that cannot fit a canonical content pack does not allow standalone storage.");
                }

                visit([fact], true, fact.Length);
                continue;
            }

            // Under path-sorted every fact shares one group, so only the size and count limits
            // split packs.
            string factGroup = strategy == "kind-role-dependency-local"
                ? fact.SemanticGroupKey
                : "all";
            bool groupChanges =
                current.Count > 0 &&
                !string.Equals(currentGroup, factGroup, StringComparison.Ordinal);
            // Pack metrics are bounded by the reviewed modeled-closure maximum.
            // Exit the path-local group as soon as that finite budget is exceeded
            // instead of retaining an unbounded repository region.
            bool costUnitsExhausted =
                current.Count > 0 &&
                current.Count >=
                    ModeledClosureArtifactBudget;
            // Written as a subtraction so the sum is never formed. Example: with currentBytes at
            // 2,000,000 and an entry of 100,000, the limit of 2,097,152 minus 100,000 gives
            // 1,997,152. Because 2,000,000 exceeds that, the pack is flushed. The header is
            // counted toward this payload budget.
            bool payloadExhausted =
                current.Count > 0 &&
                currentBytes >
                ModeledClosureExpandedBytesBudget -
                    entryBytes;
            bool storedUnitsExhausted =
                current.Count > 0 &&
                current.Count >=
                    ContentPackMaximumArtifactCount;
            bool storedBytesExhausted =
                current.Count > 0 &&
                currentBytes >
                ContentPackMaximumStoredBytes - entryBytes;
            // The Count > 0 guard on every test means the first fact of a unit is always accepted.
            // The pre-check above guarantees that even a lone fact fits the hard byte cap.
            if (groupChanges || costUnitsExhausted || payloadExhausted ||
                storedUnitsExhausted || storedBytesExhausted)
            {
                FlushCurrent(current, currentBytes, visit);
                currentBytes = PackHeaderBytes;
                currentGroup = null;
            }

            // The group is set only when a new unit starts, so currentGroup always describes the
            // file that opened the pack.
            currentGroup ??= factGroup;
            current.Add(fact);
            currentBytes = CheckedAdd(currentBytes, entryBytes);
        }

        // Emits the last open pack; when the input was empty, this does nothing.
        FlushCurrent(current, currentBytes, visit);
    }

    public static WorkspaceRevisionReleasePackingSelection CompareAndSelect(
        string pathSortedAssignmentsPath,
        WorkspaceRevisionReleasePackingPlanStats pathStats,
        string semanticAssignmentsPath,
        WorkspaceRevisionReleasePackingPlanStats semanticStats,
        IReadOnlyList<WorkspaceRevisionReleaseModeledClosure> modeledClosures,
        long reviewedLargestModeledClosureBytes)
    {
        WorkspaceRevisionReleasePackingMeasurement pathMeasurement = Measure(
            pathSortedAssignmentsPath,
            pathStats,
            modeledClosures);
        WorkspaceRevisionReleasePackingMeasurement semanticMeasurement = Measure(
            semanticAssignmentsPath,
            semanticStats,
            modeledClosures);
        // Both strategies see the same files and lengths, so their largest selected size must
        // match each other and the reviewed value.
        if (pathMeasurement.LargestModeledClosureBytes !=
                reviewedLargestModeledClosureBytes ||
            semanticMeasurement.LargestModeledClosureBytes !=
                reviewedLargestModeledClosureBytes)
        {
            throw ReleaseError(
                "release-review-modeled-closure-bytes-mismatch",
                "The inspected source lengths do not match the reviewed largest modeled-closure byte count.");
        }

        int comparison = Compare(semanticMeasurement, pathMeasurement);
        // Lower is better, and ties go to the semantic strategy.
        string selected = comparison <= 0
            ? "kind-role-dependency-local"
            : "path-sorted";
        return new WorkspaceRevisionReleasePackingSelection(
            selected,
            pathMeasurement,
            semanticMeasurement);
    }

    private static WorkspaceRevisionReleasePackingMeasurement Measure(
        string assignmentsPath,
        WorkspaceRevisionReleasePackingPlanStats stats,
        IReadOnlyList<WorkspaceRevisionReleaseModeledClosure> closures)
    {
        // The closure count must be between 1 and 128 inclusive; the per-closure arrays and sets
        // below are sized from it.
        if (closures.Count is < 1 or > 128)
        {
            throw ReleaseError(
                "release-pack-modeled-closure-count-invalid",
                "The packing comparison requires a bounded modeled-closure set.");
        }

        // Inverted index from a path to every closure that requests it, so one pass over the
        // assignments serves all closures.
        Dictionary<string, List<int>> requestedPaths = new(StringComparer.Ordinal);
        for (int index = 0; index < closures.Count; index++)
        {
            WorkspaceRevisionReleaseModeledClosure closure = closures[index];
            closure.Validate();
            foreach (string path in closure.Paths)
            {
                if (!requestedPaths.TryGetValue(path, out List<int>? indexes))
                {
                    indexes = [];
                    requestedPaths.Add(path, indexes);
                }

                indexes.Add(index);
            }
        }

        long[] selectedBytes = new long[closures.Count];
        long[] fetchedBytes = new long[closures.Count];
        int[] matchedPathCounts = new int[closures.Count];
        HashSet<long>[] fetchedUnits = Enumerable.Range(0, closures.Count)
            .Select(_ => new HashSet<long>())
            .ToArray();

        using WorkspaceRevisionReleaseAssignmentReader reader =
            WorkspaceRevisionReleaseSpool.OpenAssignmentReader(assignmentsPath);
        while (reader.TryRead(out WorkspaceRevisionReleasePackAssignment assignment))
        {
            if (!requestedPaths.TryGetValue(assignment.Path, out List<int>? indexes))
            {
                continue;
            }

            foreach (int index in indexes)
            {
                matchedPathCounts[index]++;
                selectedBytes[index] = CheckedAdd(
                    selectedBytes[index],
                    assignment.FileLength);
                // Fetched bytes are charged once per distinct unit per closure. Example: two
                // requested files of 100 and 300 bytes in one pack stored at 2,000 give 400
                // selected bytes, 2,000 fetched bytes and a ratio of 5.
                if (fetchedUnits[index].Add(assignment.UnitId))
                {
                    fetchedBytes[index] = CheckedAdd(
                        fetchedBytes[index],
                        assignment.UnitStoredBytes);
                }
            }
        }

        long totalSelected = 0L;
        long totalFetched = 0L;
        long largest = 0L;
        decimal maximumRatio = 1.0m;
        for (int index = 0; index < closures.Count; index++)
        {
            // Every requested path must appear among the assignments; otherwise the fetched cost
            // would be understated.
            if (matchedPathCounts[index] != closures[index].Paths.Count)
            {
                throw ReleaseError(
                    "release-pack-modeled-closure-path-missing",
                    "A modeled closure path is absent from the packing assignments.");
            }

            totalSelected = CheckedAdd(totalSelected, selectedBytes[index]);
            totalFetched = CheckedAdd(totalFetched, fetchedBytes[index]);
            largest = Math.Max(largest, selectedBytes[index]);
            // An empty selection counts as neutral when nothing was fetched, and as worst possible
            // when something was. The maximum starts at 1, so the reported ratio is never below 1.
            decimal ratio = selectedBytes[index] == 0
                ? fetchedBytes[index] == 0 ? 1.0m : decimal.MaxValue
                : (decimal)fetchedBytes[index] / selectedBytes[index];
            maximumRatio = Math.Max(maximumRatio, ratio);
        }

        return new WorkspaceRevisionReleasePackingMeasurement(
            stats.Strategy,
            stats.ArtifactCount,
            totalSelected,
            totalFetched,
            largest,
            maximumRatio);
    }

    /// <summary>
    /// Orders measurements by worst amplification, then total fetched bytes, then unit count. A
    /// negative result means the left side is better.
    /// </summary>
    private static int Compare(
        WorkspaceRevisionReleasePackingMeasurement left,
        WorkspaceRevisionReleasePackingMeasurement right)
    {
        int byAmplification = left.MaximumAmplificationRatio.CompareTo(
            right.MaximumAmplificationRatio);
        if (byAmplification != 0)
        {
            return byAmplification;
        }

        int byFetched = left.TotalModeledFetchedBytes.CompareTo(
            right.TotalModeledFetchedBytes);
        return byFetched != 0
            ? byFetched
            : left.ArtifactCount.CompareTo(right.ArtifactCount);
    }

    private static void FlushCurrent(
        List<WorkspaceRevisionReleaseFileFact> current,
        long storedBytes,
        Action<IReadOnlyList<WorkspaceRevisionReleaseFileFact>, bool, long> visit)
    {
        if (current.Count == 0)
        {
            return;
        }

        // These limits are the hard caps rather than the soft budgets, so they are reached only if
        // the splitting logic in VisitUnits lets a pack grow past them.
        if (current.Count >
                ContentPackMaximumArtifactCount ||
            storedBytes >
                ContentPackMaximumStoredBytes)
        {
            throw ReleaseError(
                "release-pack-hard-limit",
                "A deterministic canonical content pack exceeds a production hard limit.");
        }

        // Passes a copy, because the list is cleared and refilled after the callback returns.
        visit(current.ToArray(), false, storedBytes);
        current.Clear();
    }

    /// <summary>
    /// Per-file stored cost: a 4-byte field, the UTF-8 path bytes, a SHA-256 digest, a 4-byte int
    /// and the file contents. Example: a 10-byte path and a 1,000-byte file take 1,018 bytes plus
    /// the digest length.
    /// </summary>
    private static long PackEntryStoredBytes(WorkspaceRevisionReleaseFileFact fact)
    {
        int pathByteCount = Encoding.UTF8.GetByteCount(fact.Path);
        return checked(
            4L +
            pathByteCount +
            WorkspaceRevisionReleaseSchema.Sha256ByteCount +
            sizeof(int) +
            fact.Length);
    }

    /// <summary>
    /// Turns Int64 overflow into a coded release exception, keeping the OverflowException as its
    /// inner cause.
    /// </summary>
    private static long CheckedAdd(long left, long right)
    {
        try
        {
            return checked(left + right);
        }
        catch (OverflowException exception)
        {
            throw new WorkspaceRevisionReleaseException(
                "release-pack-overflow",
                "A packing aggregate overflows Int64.",
                exception);
        }
    }

    private static WorkspaceRevisionReleaseException ReleaseError(string code, string message)
    {
        return new WorkspaceRevisionReleaseException(code, message, null);
    }
}
