/*
 * Immutable records describing worker pools: one summary per pool, plus a page that wraps a list
 * of them with totals, a limit, a truncation flag and counts per status.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Optional parameters default to not degraded, null errors and zero aggregate counts, so callers
/// may omit them.
/// </summary>
public sealed record OperationalWorkerPoolSummaryPage(
    IReadOnlyList<OperationalWorkerPoolSummary> Items,
    int TotalCount,
    int Limit,
    bool Truncated,
    IReadOnlyDictionary<string, int> CountsByStatus,
    int RunningCount,
    int PausedCount,
    int FailedCount,
    int IdleCount,
    int StoppedCount,
    int StalledCount,
    bool Degraded = false,
    IReadOnlyList<string>? Errors = null,
    int ActiveWorkerCount = 0,
    int ActiveRunOneCount = 0,
    int InFlightItemCount = 0);

/// <summary>
/// If omitted, Status is "unknown", Scope is "dynamic", the counts are zero, and NextEligibleAt and
/// WaitingReason are null.
/// </summary>
public sealed record OperationalWorkerPoolSummary(
    string Queue,
    string Script,
    string DequeueStrategy,
    int Concurrency,
    int ActiveWorkers,
    int Processed,
    int Failed,
    int Remaining,
    bool Paused,
    int ActiveRunOneCount,
    string Status = "unknown",
    string Scope = "dynamic",
    int CheckedOutCount = 0,
    int InFlightItems = 0,
    int EligibleRemaining = 0,
    int HeldItemCount = 0,
    int HeldGroupCount = 0,
    DateTimeOffset? NextEligibleAt = null,
    string? WaitingReason = null);
