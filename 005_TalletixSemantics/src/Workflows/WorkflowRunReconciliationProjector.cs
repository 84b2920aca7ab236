/*
 * Builds a read-only reconciliation of one workflow run from ledger stage/state counts, queue,
 * worker and disposition facts, lease counts and per-source coverage flags. Project validates the
 * whole input first, then summarizes the ledger with WorkflowOutcomeProjector, projects stage
 * handoffs and sums each fact list with overflow checking. From those totals it derives the
 * coverage, run-scope, active-work, attention and completion flags, which then feed the issue
 * list, the status and the recommendation in that order. Raw run status text is reduced by
 * WorkflowRunStatusClassifier to a coarse category before any of these decisions use it. Only new
 * projection records are returned.
 */
namespace Talletix.Semantics.Workflows;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Joins separate non-authoritative workflow facts into a conservative, bounded run reconciliation.
/// </summary>
public static class WorkflowRunReconciliationProjector
{
    /// <summary>Projects observed workflow facts without changing ledger truth, leases, or retry state.</summary>
    public static WorkflowRunReconciliationProjection Project(WorkflowRunReconciliationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validation runs before any counting, so a negative count, a null list or entry, an
        // oversized list or an overlong identifier throws instead of skewing the sums.
        Validate(input);

        var outcome = WorkflowOutcomeProjector.Project(input.LedgerStageStateCounts);
        var handoffs = ProjectHandoffs(input.RunId, input.LedgerStageStateCounts, input.Handoffs);
        // Every total goes through Sum, which adds with checked arithmetic, so counts that
        // overflow int across many facts throw OverflowException rather than wrap to a negative
        // value.
        var counts = new WorkflowRunReconciliationCounts(
            LedgerTotalItems: input.LedgerTotalItems,
            QueuePending: Sum(input.Queues, fact => fact.PendingCount),
            QueueCheckedOut: Sum(input.Queues, fact => fact.CheckedOutCount),
            QueueCompleted: Sum(input.Queues, fact => fact.CompletedCount),
            QueueDeadLetters: Sum(input.Queues, fact => fact.DeadLetterCount),
            WorkerActive: Sum(input.Workers, fact => fact.ActiveCount),
            WorkerInFlight: Sum(input.Workers, fact => fact.InFlightCount),
            WorkerRemaining: Sum(input.Workers, fact => fact.RemainingCount),
            WorkerSucceeded: Sum(input.Workers, fact => fact.SucceededCount),
            WorkerFailed: Sum(input.Workers, fact => fact.FailedCount),
            ActiveLeases: input.ActiveLeaseCount,
            ExpiredLeases: input.ExpiredLeaseCount,
            LedgerAttention: input.LedgerAttentionCount,
            CircuitOpen: Sum(input.Dispositions, fact => fact.CircuitOpenCount),
            CircuitRejected: Sum(input.Dispositions, fact => fact.CircuitRejectedCount),
            Quarantined: Sum(input.Dispositions, fact => fact.QuarantinedCount),
            DownstreamFailed: Sum(input.Dispositions, fact => fact.DownstreamFailedCount));
        // For example, an outcome totalling 98 against a reported LedgerTotalItems of 100 gives
        // false here, which makes coverage incomplete and later adds a ledger-total-mismatch issue
        // with count 2.
        var ledgerCountMatches = WorkflowOutcomeProjector.TotalCount(outcome) == input.LedgerTotalItems;
        // A source is covered when it is not expected or reports itself complete; a ledger total
        // mismatch also counts as missing coverage.
        var coverageComplete = CoverageComplete(input.LedgerCoverage) &&
            ledgerCountMatches &&
            CoverageComplete(input.QueueCoverage) &&
            CoverageComplete(input.WorkerCoverage) &&
            CoverageComplete(input.DispositionCoverage) &&
            CoverageComplete(input.HandoffCoverage);
        // Ledger and handoff coverage have no per-fact scope flags, so a single true is passed and
        // only their coverage ExactRunScope decides; the other sources also require every fact's
        // ExactRunScope.
        var exactRunScoped = SourceScopeIsExact(input.LedgerCoverage, new[] { true }) &&
            SourceScopeIsExact(input.QueueCoverage, input.Queues.Select(fact => fact.ExactRunScope)) &&
            SourceScopeIsExact(input.WorkerCoverage, input.Workers.Select(fact => fact.ExactRunScope)) &&
            SourceScopeIsExact(input.DispositionCoverage, input.Dispositions.Select(fact => fact.ExactRunScope)) &&
            SourceScopeIsExact(input.HandoffCoverage, new[] { true });
        // Completed queue items and worker successes do not count as active work; only pending,
        // checked-out, in-flight, remaining or leased work does.
        var hasActiveWork = outcome.PendingCount > 0 || outcome.InFlightCount > 0 ||
            counts.QueuePending > 0 || counts.QueueCheckedOut > 0 ||
            counts.WorkerActive > 0 || counts.WorkerInFlight > 0 || counts.WorkerRemaining > 0 ||
            counts.ActiveLeases > 0;
        // A handoff counts toward attention when it shows an estimated gap or any problem at its
        // downstream stage.
        var requiresAttention = outcome.RetryReadyCount > 0 || outcome.FailedCount > 0 ||
            counts.QueueDeadLetters > 0 || counts.WorkerFailed > 0 || counts.ExpiredLeases > 0 ||
            counts.LedgerAttention > 0 || counts.CircuitOpen > 0 || counts.CircuitRejected > 0 ||
            counts.Quarantined > 0 || counts.DownstreamFailed > 0 ||
            handoffs.Any(handoff => handoff.EstimatedGapCount > 0 || handoff.ToProblemCount > 0);
        // Null or unrecognized status text becomes "other", which can never satisfy the succeeded
        // check below.
        var runCategory = WorkflowRunStatusClassifier.Classify(input.RunStatus);
        // Completion is proven only when every condition holds together, including zero ledger
        // items in an unclassified state.
        var completionProven = runCategory == "succeeded" && coverageComplete && exactRunScoped && !hasActiveWork && !requiresAttention && outcome.OtherCount == 0;
        var issues = BuildIssues(input, outcome, handoffs, counts, ledgerCountMatches, hasActiveWork, runCategory);
        // Issues are collected whatever the status, so even a completed or cancelled run can still
        // carry warnings.
        var status = ClassifyStatus(input.RunId, runCategory, coverageComplete, exactRunScoped, completionProven, hasActiveWork, requiresAttention, counts, outcome);

        return new WorkflowRunReconciliationProjection(
            input.RunId, status, coverageComplete, exactRunScoped, completionProven, hasActiveWork, requiresAttention,
            outcome, counts, handoffs, issues, Recommend(status, coverageComplete, exactRunScoped, hasActiveWork));
    }

    /// <summary>Projects conservative stage handoffs from aggregate stage/state counts only.</summary>
    public static IReadOnlyList<WorkflowRunHandoffProjection> ProjectHandoffs(
        string runId, IReadOnlyList<WorkflowStageStateCount> stageStateCounts, IReadOnlyList<WorkflowRunHandoffDefinition> handoffs)
    {
        // ProjectHandoffs is public and can be called without Project, so it repeats its own null
        // and size checks.
        ArgumentNullException.ThrowIfNull(stageStateCounts);
        ArgumentNullException.ThrowIfNull(handoffs);
        // The ledger stage/state list is bounded only here, at 10,000 entries; exactly the maximum
        // is accepted.
        ValidateFactCount(stageStateCounts.Count, 10_000, nameof(stageStateCounts));
        ValidateFactCount(handoffs.Count, 1_000, nameof(handoffs));

        // ToArray forces every definition to be projected now, so validation exceptions surface
        // inside this call rather than on later enumeration.
        return handoffs.Select(handoff =>
        {
            if (handoff is null) throw new ArgumentException("Handoff definitions must not contain null entries.", nameof(handoffs));
            ValidateOptionalIdentifier(handoff.FromStage, nameof(WorkflowRunHandoffDefinition.FromStage));
            ValidateOptionalIdentifier(handoff.ToStage, nameof(WorkflowRunHandoffDefinition.ToStage));

            // A blank stage name yields no facts, so that side counts as zero and the status
            // becomes unscoped.
            var fromFacts = FactsForStage(stageStateCounts, handoff.FromStage);
            var toFacts = FactsForStage(stageStateCounts, handoff.ToStage);
            var fromOutcome = WorkflowOutcomeProjector.Project(fromFacts);
            var toOutcome = WorkflowOutcomeProjector.Project(toFacts);
            var fromItems = WorkflowOutcomeProjector.TotalCount(fromOutcome);
            // Skipped items count as completed alongside succeeded ones, using checked addition.
            var fromCompleted = checked(fromOutcome.SucceededCount + fromOutcome.SkippedCount);
            var fromProblems = Sum(fromFacts, fact => fact.ProblemCount);
            var toItems = WorkflowOutcomeProjector.TotalCount(toOutcome);
            var toProblems = Sum(toFacts, fact => fact.ProblemCount);
            // The gap estimates items finished upstream but not yet seen downstream, clamped at
            // zero; for example 10 completed upstream and 7 downstream gives 3 and status gap,
            // while 12 downstream gives 0.
            var estimatedGap = Math.Max(0, fromCompleted - toItems);
            // The first matching case wins. Because a zero gap with upstream completions implies
            // downstream items, "waiting" is reached only when the upstream stage has items but
            // none completed.
            var status = string.IsNullOrWhiteSpace(handoff.FromStage) || string.IsNullOrWhiteSpace(handoff.ToStage)
                ? "unscoped"
                : string.IsNullOrWhiteSpace(runId)
                    ? "no-run"
                    : estimatedGap > 0
                        ? "gap"
                        : toProblems > 0
                            ? "downstream-problem"
                            : fromCompleted > 0 && toItems > 0
                                ? "observed"
                                : fromItems > 0
                                    ? "waiting"
                                    : "no-activity";

            // The downstream completed count is likewise succeeded plus skipped.
            return new WorkflowRunHandoffProjection(
                handoff.FromStage, handoff.ToStage, status, fromItems, fromCompleted, fromProblems,
                toItems, toOutcome.PendingCount, toOutcome.InFlightCount, checked(toOutcome.SucceededCount + toOutcome.SkippedCount), toProblems, estimatedGap);
        }).ToArray();
    }

    /// <summary>
    /// Issues are appended in a fixed order and AddIssue stops at 100, so with many handoffs the
    /// later handoff issues and the terminal-run issue can be left out.
    /// </summary>
    private static IReadOnlyList<WorkflowRunReconciliationIssue> BuildIssues(
        WorkflowRunReconciliationInput input, WorkflowRunOutcomeSummary outcome,
        IReadOnlyList<WorkflowRunHandoffProjection> handoffs, WorkflowRunReconciliationCounts counts,
        bool ledgerCountMatches, bool hasActiveWork, string runCategory)
    {
        var issues = new List<WorkflowRunReconciliationIssue>();
        // Unlike AddCoverageIssues, this check ignores whether ledger coverage is expected, while
        // the scope check on the next line honours Expected through SourceScopeIsExact.
        if (!input.LedgerCoverage.Complete) AddIssue(issues, "ledger-facts-incomplete", "warning", "ledger", 1);
        if (!SourceScopeIsExact(input.LedgerCoverage, new[] { true })) AddIssue(issues, "source-facts-not-run-scoped", "warning", "ledger", 1);
        // The issue count is the absolute difference, so a ledger that is over or under the
        // reported total by 2 both report 2.
        if (!ledgerCountMatches) AddIssue(issues, "ledger-total-mismatch", "warning", "ledger", Math.Abs(input.LedgerTotalItems - WorkflowOutcomeProjector.TotalCount(outcome)));
        AddCoverageIssues(issues, "queue", input.QueueCoverage, input.Queues.Select(fact => fact.ExactRunScope));
        AddCoverageIssues(issues, "worker", input.WorkerCoverage, input.Workers.Select(fact => fact.ExactRunScope));
        AddCoverageIssues(issues, "disposition", input.DispositionCoverage, input.Dispositions.Select(fact => fact.ExactRunScope));
        AddCoverageIssues(issues, "handoff", input.HandoffCoverage, new[] { true });
        AddIfPositive(issues, "retry-ready", "warning", "ledger", outcome.RetryReadyCount);
        AddIfPositive(issues, "ledger-failure", "error", "ledger", outcome.FailedCount);
        AddIfPositive(issues, "ledger-other", "warning", "ledger", outcome.OtherCount);
        AddIfPositive(issues, "expired-lease", "warning", "ledger", counts.ExpiredLeases);
        AddIfPositive(issues, "ledger-attention", "warning", "ledger", counts.LedgerAttention);
        AddIfPositive(issues, "queue-dead-letter", "error", "queue", counts.QueueDeadLetters);
        AddIfPositive(issues, "worker-failure", "error", "worker", counts.WorkerFailed);
        AddIfPositive(issues, "circuit-open", "warning", "disposition", counts.CircuitOpen);
        AddIfPositive(issues, "circuit-rejected", "error", "disposition", counts.CircuitRejected);
        AddIfPositive(issues, "quarantined", "error", "disposition", counts.Quarantined);
        AddIfPositive(issues, "downstream-failure", "error", "disposition", counts.DownstreamFailed);
        foreach (var handoff in handoffs)
        {
            // The reference joins the stage names with an arrow, such as build->test, so several
            // handoff issues stay distinguishable.
            var reference = $"{handoff.FromStage}->{handoff.ToStage}";
            AddIfPositive(issues, "handoff-gap", "warning", "handoff", handoff.EstimatedGapCount, reference);
            AddIfPositive(issues, "handoff-problem", "error", "handoff", handoff.ToProblemCount, reference);
        }
        // The raw status is reclassified by IsTerminal, and the category is attached as the
        // issue's reference.
        if (WorkflowRunStatusClassifier.IsTerminal(input.RunStatus) && hasActiveWork) AddIssue(issues, "terminal-run-has-active-work", "error", "run", 1, runCategory);
        return issues;
    }

    /// <summary>
    /// Checks run in priority order: a missing run id comes first, then a cancelled run outranks
    /// attention, and a failed run or any attention outranks proven completion. Active work is
    /// "running" when something is actually held or executing, otherwise only queued, so "waiting".
    /// Without active work, unclassified ledger items or missing evidence leave the run
    /// inconclusive.
    /// </summary>
    private static string ClassifyStatus(
        string runId, string runCategory, bool coverageComplete, bool exactRunScoped, bool completionProven,
        bool hasActiveWork, bool requiresAttention, WorkflowRunReconciliationCounts counts, WorkflowRunOutcomeSummary outcome)
    {
        if (string.IsNullOrWhiteSpace(runId)) return hasActiveWork || requiresAttention ? "inconclusive" : "no-run";
        if (runCategory == "cancelled") return "cancelled";
        if (requiresAttention || runCategory == "failed") return "needs-attention";
        if (completionProven) return "completed";
        if (hasActiveWork)
            return outcome.InFlightCount > 0 || counts.QueueCheckedOut > 0 || counts.WorkerActive > 0 || counts.WorkerInFlight > 0 || counts.ActiveLeases > 0
                ? "running"
                : "waiting";
        if (outcome.OtherCount > 0) return "inconclusive";
        return coverageComplete && exactRunScoped ? "waiting" : "inconclusive";
    }

    /// <summary>
    /// Needs-attention wins first; any other status with incomplete or unscoped evidence asks for
    /// more facts. Waiting without active work, cancelled and inconclusive all fall through to
    /// inspect-run.
    /// </summary>
    private static string Recommend(string status, bool coverageComplete, bool exactRunScoped, bool hasActiveWork) =>
        status == "needs-attention" ? "inspect-recovery" :
        !coverageComplete || !exactRunScoped ? "collect-exact-run-facts" :
        status switch
        {
            "no-run" => "start-run",
            "running" => "monitor",
            "waiting" when hasActiveWork => "resume",
            "needs-attention" => "inspect-recovery",
            "completed" => "none",
            _ => "inspect-run"
        };

    private static void Validate(WorkflowRunReconciliationInput input)
    {
        // Run id and status are optional and only length-limited, because a missing run id is a
        // valid state reported as no-run.
        ValidateOptionalIdentifier(input.RunId, nameof(WorkflowRunReconciliationInput.RunId));
        ValidateOptionalIdentifier(input.RunStatus, nameof(WorkflowRunReconciliationInput.RunStatus));
        ValidateNonNegative(input.LedgerTotalItems, nameof(WorkflowRunReconciliationInput.LedgerTotalItems));
        ValidateNonNegative(input.ActiveLeaseCount, nameof(WorkflowRunReconciliationInput.ActiveLeaseCount));
        ValidateNonNegative(input.ExpiredLeaseCount, nameof(WorkflowRunReconciliationInput.ExpiredLeaseCount));
        ValidateNonNegative(input.LedgerAttentionCount, nameof(WorkflowRunReconciliationInput.LedgerAttentionCount));
        ArgumentNullException.ThrowIfNull(input.LedgerStageStateCounts);
        ArgumentNullException.ThrowIfNull(input.LedgerCoverage);
        ArgumentNullException.ThrowIfNull(input.Queues);
        ArgumentNullException.ThrowIfNull(input.QueueCoverage);
        ArgumentNullException.ThrowIfNull(input.Workers);
        ArgumentNullException.ThrowIfNull(input.WorkerCoverage);
        ArgumentNullException.ThrowIfNull(input.Dispositions);
        ArgumentNullException.ThrowIfNull(input.DispositionCoverage);
        ArgumentNullException.ThrowIfNull(input.Handoffs);
        ArgumentNullException.ThrowIfNull(input.HandoffCoverage);
        // Each list may hold exactly its maximum; one more throws ArgumentException naming the
        // list.
        ValidateFactCount(input.Queues.Count, 1_000, nameof(input.Queues));
        ValidateFactCount(input.Workers.Count, 1_000, nameof(input.Workers));
        ValidateFactCount(input.Dispositions.Count, 1_000, nameof(input.Dispositions));
        ValidateFactCount(input.Handoffs.Count, 1_000, nameof(input.Handoffs));
        // The returned summary is discarded here; Project calls the projector again afterwards for
        // the real totals.
        WorkflowOutcomeProjector.Project(input.LedgerStageStateCounts);
        foreach (var fact in input.Queues)
        {
            if (fact is null) throw new ArgumentException("Queue facts must not contain null entries.", nameof(input.Queues));
            ValidateIdentifier(fact.Queue, nameof(WorkflowRunQueueFact.Queue));
            // A negative value in any count of a fact is reported against the whole list name
            // rather than the individual field.
            ValidateNonNegative(new[] { fact.PendingCount, fact.CheckedOutCount, fact.CompletedCount, fact.DeadLetterCount }, nameof(input.Queues));
        }
        foreach (var fact in input.Workers)
        {
            if (fact is null) throw new ArgumentException("Worker facts must not contain null entries.", nameof(input.Workers));
            ValidateIdentifier(fact.Worker, nameof(WorkflowRunWorkerFact.Worker));
            ValidateNonNegative(new[] { fact.ActiveCount, fact.InFlightCount, fact.RemainingCount, fact.SucceededCount, fact.FailedCount }, nameof(input.Workers));
        }
        foreach (var fact in input.Dispositions)
        {
            if (fact is null) throw new ArgumentException("Disposition facts must not contain null entries.", nameof(input.Dispositions));
            ValidateIdentifier(fact.Source, nameof(WorkflowRunDispositionFact.Source));
            ValidateNonNegative(new[] { fact.CircuitOpenCount, fact.CircuitRejectedCount, fact.QuarantinedCount, fact.DownstreamFailedCount }, nameof(input.Dispositions));
        }
    }

    /// <summary>
    /// Stage names match case-insensitively, so "Build" and "build" facts are combined for a
    /// handoff.
    /// </summary>
    private static IReadOnlyList<WorkflowStageStateCount> FactsForStage(IReadOnlyList<WorkflowStageStateCount> facts, string stage) =>
        string.IsNullOrWhiteSpace(stage)
            ? Array.Empty<WorkflowStageStateCount>()
            : facts.Where(fact => string.Equals(fact.Stage, stage, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// An unexpected source is treated as complete regardless of its Complete flag.
    /// </summary>
    private static bool CoverageComplete(WorkflowRunSourceCoverage coverage) => !coverage.Expected || coverage.Complete;

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so this reads as not expected, or else both
    /// coverage-scoped and every fact scoped; an empty fact list passes All.
    /// </summary>
    private static bool SourceScopeIsExact(WorkflowRunSourceCoverage coverage, IEnumerable<bool> exactFlags) =>
        !coverage.Expected || coverage.ExactRunScope && exactFlags.All(value => value);

    private static void AddCoverageIssues(
        List<WorkflowRunReconciliationIssue> issues, string source, WorkflowRunSourceCoverage coverage, IEnumerable<bool> exactFlags)
    {
        // Sources that are not expected produce no coverage issues at all.
        if (!coverage.Expected) return;
        if (!coverage.Complete) AddIssue(issues, "source-facts-incomplete", "warning", source, 1);
        if (!SourceScopeIsExact(coverage, exactFlags)) AddIssue(issues, "source-facts-not-run-scoped", "warning", source, 1);
    }

    /// <summary>
    /// Zero counts add nothing, so issues appear only for observed problems.
    /// </summary>
    private static void AddIfPositive(
        List<WorkflowRunReconciliationIssue> issues, string code, string severity, string source, int count, string? reference = null)
    {
        if (count > 0) AddIssue(issues, code, severity, source, count, reference);
    }

    private static void AddIssue(
        List<WorkflowRunReconciliationIssue> issues, string code, string severity, string source, int count, string? reference = null)
    {
        // At 100 issues further additions are dropped without any marker, keeping the list
        // bounded.
        if (issues.Count >= 100) return;
        issues.Add(new WorkflowRunReconciliationIssue(code, severity, source, count, reference));
    }

    /// <summary>
    /// An empty sequence sums to 0; overflow throws OverflowException from the checked addition.
    /// </summary>
    private static int Sum<T>(IEnumerable<T> values, Func<T, int> selector)
    {
        var total = 0;
        foreach (var value in values) total = checked(total + selector(value));
        return total;
    }
    /// <summary>
    /// Only counts strictly above the maximum are rejected.
    /// </summary>
    private static void ValidateFactCount(int count, int maximum, string name)
    {
        if (count > maximum) throw new ArgumentException($"{name} accepts at most {maximum} facts.", name);
    }
    /// <summary>
    /// Required identifiers reject null, empty and whitespace-only values before the shared length
    /// check.
    /// </summary>
    private static void ValidateIdentifier(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{name} is required.", name);
        ValidateOptionalIdentifier(value, name);
    }
    private static void ValidateOptionalIdentifier(string? value, string name)
    {
        // For null, the lifted comparison with 256 is false, so null passes and only strings of
        // 257 or more characters throw.
        if (value?.Length > 256)
            throw new ArgumentException($"{name} must not exceed {256} characters.", name);
    }
    private static void ValidateNonNegative(int value, string name)
    {
        if (value < 0) throw new ArgumentOutOfRangeException(name, "Counts must be non-negative.");
    }
    private static void ValidateNonNegative(IEnumerable<int> values, string name)
    {
        // Any stops at the first negative value, so only the list name, not the position, is
        // reported.
        if (values.Any(value => value < 0)) throw new ArgumentOutOfRangeException(name, "Counts must be non-negative.");
    }
}

/// <summary>Classifies workflow lifecycle status coarsely for completion reasoning.</summary>
public static class WorkflowRunStatusClassifier
{
    /// <summary>Returns active, succeeded, failed, cancelled, or other without preserving unknown raw text.</summary>
    public static string Classify(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "running" or "active" or "in_progress" or "in-progress" => "active",
        "completed" or "succeeded" or "complete" or "finished" => "succeeded",
        "failed" or "error" => "failed",
        "cancelled" or "canceled" => "cancelled",
        _ => "other"
    };

    /// <summary>Returns true when no further progress or retry is possible for the classified run.</summary>
    public static bool IsTerminal(string? status)
    {
        // The raw text is classified again, so the same trimming and case folding apply; for
        // example " Finished " becomes succeeded and counts as terminal.
        var category = Classify(status);
        // Active and other are not terminal, so an unrecognized status never raises the
        // terminal-run-has-active-work issue.
        return category is "succeeded" or "failed" or "cancelled";
    }
}
