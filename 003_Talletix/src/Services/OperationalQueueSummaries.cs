using System.Collections.Generic;

namespace Talletix.Services;

// Page DTOs for runtime-queue summaries.

// Summary for a single runtime queue: name, pending count, per-state counts,
// and checked-out/completed/dead-letter counts (default 0).
public sealed record OperationalQueueSummary(
    string Name,
    int PendingCount,
    IReadOnlyDictionary<string, int> CountsByState,
    int CheckedOutCount = 0,
    int CompletedCount = 0,
    int DeadLetterCount = 0);

// Paginated queue summary page with totals, by-state rollups, and degraded
// metadata.
public sealed record OperationalQueueSummaryPage(
    IReadOnlyList<OperationalQueueSummary> Items,
    int TotalCount,
    int Limit,
    bool Truncated,
    int TotalPendingCount,
    int TotalCheckedOutCount,
    int TotalCompletedCount,
    int TotalDeadLetterCount,
    IReadOnlyDictionary<string, int> TotalsByState,
    bool Degraded = false,
    IReadOnlyList<string>? Errors = null);

// Generic paginated list page with TotalCount, Limit, Truncated, Degraded
// and optional Errors.
public sealed record OperationalListPage<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Limit,
    bool Truncated,
    bool Degraded = false,
    IReadOnlyList<string>? Errors = null);
