/*
 * Contracts for reconciling one workflow run across its sources: ledger stage and state counts,
 * queues, workers, dispositions and declared handoffs. Each source is paired with a coverage
 * record, and the result reports counts, handoff status, issues and a recommended action.
 * WorkflowOutcomeProjector is the logic here. It validates stage and state counts, folds them into
 * outcome buckets with overflow-checked sums, and TotalCount adds the buckets back up.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>Ledger items of one stage in one state; ProblemCount is how many of them carry a problem.</summary>
public sealed record WorkflowStageStateCount(string Stage, string State, int Count, int ProblemCount);

/// <summary>Ledger state counts folded into outcome buckets that always add up to the total.</summary>
public sealed record WorkflowRunOutcomeSummary(
    int PendingCount,
    int InFlightCount,
    int SucceededCount,
    int SkippedCount,
    int RetryReadyCount,
    int FailedCount,
    int OtherCount)
{
    /// <summary>
    /// One shared all-zero summary, whose TotalCount is 0.
    /// </summary>
    public static WorkflowRunOutcomeSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>Whether a source's facts were expected, fully read, and read for exactly this run.</summary>
public sealed record WorkflowRunSourceCoverage(bool Expected, bool Complete, bool ExactRunScope);

/// <summary>
/// ExactRunScope travels with each queue fact as well as with the queue source's coverage.
/// </summary>
public sealed record WorkflowRunQueueFact(
    string Queue, int PendingCount, int CheckedOutCount, int CompletedCount, int DeadLetterCount, bool ExactRunScope);

public sealed record WorkflowRunWorkerFact(
    string Worker, int ActiveCount, int InFlightCount, int RemainingCount, int SucceededCount, int FailedCount, bool ExactRunScope);

/// <summary>
/// Disposition counts per source, each flagged for whether it was read for exactly this run.
/// </summary>
public sealed record WorkflowRunDispositionFact(
    string Source, int CircuitOpenCount, int CircuitRejectedCount, int QuarantinedCount, int DownstreamFailedCount, bool ExactRunScope);

/// <summary>A declared stage-to-stage handoff; a blank stage leaves the handoff unscoped.</summary>
public sealed record WorkflowRunHandoffDefinition(string FromStage, string ToStage);

/// <summary>
/// Every fact source comes with its own coverage record, so a missing or partial source can be told
/// apart from a source that is empty.
/// </summary>
public sealed record WorkflowRunReconciliationInput(
    string RunId,
    string RunStatus,
    int LedgerTotalItems,
    IReadOnlyList<WorkflowStageStateCount> LedgerStageStateCounts,
    WorkflowRunSourceCoverage LedgerCoverage,
    IReadOnlyList<WorkflowRunQueueFact> Queues,
    WorkflowRunSourceCoverage QueueCoverage,
    IReadOnlyList<WorkflowRunWorkerFact> Workers,
    WorkflowRunSourceCoverage WorkerCoverage,
    IReadOnlyList<WorkflowRunDispositionFact> Dispositions,
    WorkflowRunSourceCoverage DispositionCoverage,
    IReadOnlyList<WorkflowRunHandoffDefinition> Handoffs,
    WorkflowRunSourceCoverage HandoffCoverage,
    int ActiveLeaseCount,
    int ExpiredLeaseCount,
    int LedgerAttentionCount);

/// <summary>
/// Flat totals of the run's sources as one record, from ledger through queues, workers, leases and
/// dispositions.
/// </summary>
public sealed record WorkflowRunReconciliationCounts(
    int LedgerTotalItems,
    int QueuePending,
    int QueueCheckedOut,
    int QueueCompleted,
    int QueueDeadLetters,
    int WorkerActive,
    int WorkerInFlight,
    int WorkerRemaining,
    int WorkerSucceeded,
    int WorkerFailed,
    int ActiveLeases,
    int ExpiredLeases,
    int LedgerAttention,
    int CircuitOpen,
    int CircuitRejected,
    int Quarantined,
    int DownstreamFailed);

public sealed record WorkflowRunHandoffProjection(
    string FromStage,
    string ToStage,
    string Status,
    int FromItemCount,
    int FromCompletedCount,
    int FromProblemCount,
    int ToItemCount,
    int ToPendingCount,
    int ToInFlightCount,
    int ToCompletedCount,
    int ToProblemCount,
    int EstimatedGapCount);

public sealed record WorkflowRunReconciliationIssue(string Code, string Severity, string Source, int Count, string? Reference);

/// <summary>
/// Run-level flags sit beside the outcome buckets, the raw counts, per-handoff rows and the issue
/// list.
/// </summary>
public sealed record WorkflowRunReconciliationProjection(
    string RunId,
    string Status,
    bool CoverageComplete,
    bool ExactRunScoped,
    bool CompletionProven,
    bool HasActiveWork,
    bool RequiresAttention,
    WorkflowRunOutcomeSummary Outcome,
    WorkflowRunReconciliationCounts Counts,
    IReadOnlyList<WorkflowRunHandoffProjection> Handoffs,
    IReadOnlyList<WorkflowRunReconciliationIssue> Issues,
    string RecommendedAction);

/// <summary>
/// Folds stage/state counts into outcome buckets. States are trimmed and lower-cased; any state not
/// listed counts as other, so the buckets always add up to the total.
/// </summary>
public static class WorkflowOutcomeProjector
{
    /// <summary>
    /// A null list, more than 10000 entries, a null entry or a negative count all throw. Entries
    /// are checked as the loop reaches them, so a bad entry late in the list throws after earlier
    /// ones were summed, and no summary is returned.
    /// </summary>
    public static WorkflowRunOutcomeSummary Project(IReadOnlyList<WorkflowStageStateCount> counts)
    {
        ArgumentNullException.ThrowIfNull(counts);
        if (counts.Count > 10_000) throw new ArgumentException("Stage state counts accept at most 10000 facts.", nameof(counts));
        int pending = 0, inFlight = 0, succeeded = 0, skipped = 0, retryReady = 0, failed = 0, other = 0;
        foreach (WorkflowStageStateCount count in counts)
        {
            if (count is null) throw new ArgumentException("Stage state counts must not contain null entries.", nameof(counts));
            // ProblemCount is validated even though no bucket sums it.
            if (count.Count < 0 || count.ProblemCount < 0) throw new ArgumentOutOfRangeException(nameof(counts), "Counts must be non-negative.");
            // A null state becomes empty and lands in other. " Running " matches in-flight after
            // trimming, both "cancelled" and "canceled" count as failed, and "retry-ready" with a
            // hyphen counts as other.
            switch ((count.State ?? "").Trim().ToLowerInvariant())
            {
                // Each sum is checked, so totals past int.MaxValue throw OverflowException instead
                // of wrapping.
                case "queued" or "pending" or "waiting": pending = checked(pending + count.Count); break;
                case "leased" or "running" or "claimed" or "processing": inFlight = checked(inFlight + count.Count); break;
                case "completed" or "succeeded" or "processed": succeeded = checked(succeeded + count.Count); break;
                case "skipped": skipped = checked(skipped + count.Count); break;
                case "retry_ready": retryReady = checked(retryReady + count.Count); break;
                case "failed" or "cancelled" or "canceled" or "dead": failed = checked(failed + count.Count); break;
                default: other = checked(other + count.Count); break;
            }
        }
        // Every entry lands in exactly one bucket, so the buckets sum to the total of all Count
        // values.
        return new WorkflowRunOutcomeSummary(pending, inFlight, succeeded, skipped, retryReady, failed, other);
    }

    /// <summary>
    /// For queued 3, running 2 and an unknown state 1, the buckets are 3, 2, 0, 0, 0, 0, 1 and the
    /// total is 6. The sum is checked like the bucket sums.
    /// </summary>
    public static int TotalCount(WorkflowRunOutcomeSummary outcome) => checked(outcome.PendingCount + outcome.InFlightCount +
        outcome.SucceededCount + outcome.SkippedCount + outcome.RetryReadyCount + outcome.FailedCount + outcome.OtherCount);
}
