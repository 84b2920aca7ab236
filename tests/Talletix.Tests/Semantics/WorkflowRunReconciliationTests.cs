/*
 * Tests WorkflowRunReconciliationProjector, which judges whether a run is complete, running or
 * needs attention. It works from the run status, per-stage ledger counts, and queue, worker and
 * handoff facts. Input builds one run with a single fetch queue and worker, marks every source as
 * exactly covered, and sums the stage counts into the total. A test can vary the status, stage
 * counts, dead letters and handoffs.
 */
using Talletix.Semantics.Workflows;
using Xunit;

namespace Talletix.Tests.Semantics;

public class WorkflowRunReconciliationTests
{
    private static readonly WorkflowRunSourceCoverage Exact = new(true, true, true);

    private static WorkflowRunReconciliationInput Input(
        string status, IReadOnlyList<WorkflowStageStateCount> counts, int deadLetters = 0,
        IReadOnlyList<WorkflowRunHandoffDefinition>? handoffs = null) =>
        new("run-1", status, counts.Sum(c => c.Count), counts, Exact,
            [new WorkflowRunQueueFact("fetch", 0, 0, 3, deadLetters, true)], Exact,
            [new WorkflowRunWorkerFact("fetch", 0, 0, 0, 3, 0, true)], Exact,
            [], Exact, handoffs ?? [], Exact, 0, 0, 0);

    [Fact]
    public void Succeeded_run_with_exact_complete_facts_is_proven_complete()
    {
        // A completed run whose only stage count is completed, with no dead letters and exact
        // coverage, is proven complete and needs no action.
        var projection = WorkflowRunReconciliationProjector.Project(
            Input("completed", [new WorkflowStageStateCount("fetch", "completed", 3, 0)]));

        Assert.Equal(WorkflowRunReconciliationStatuses.Completed, projection.Status);
        Assert.True(projection.CompletionProven);
        Assert.Equal(WorkflowRunReconciliationActionCodes.None, projection.RecommendedAction);
        Assert.Empty(projection.Issues);
    }

    [Fact]
    public void Dead_letters_and_handoff_gaps_need_attention()
    {
        // With fetch at 3 completed, parse at 1 and a fetch-to-parse handoff, the handoff is
        // reported as a gap estimated at 2. The two dead letters add a QueueDeadLetter issue, and
        // the run needs attention with a recovery inspection.
        var projection = WorkflowRunReconciliationProjector.Project(Input("completed",
            [new WorkflowStageStateCount("fetch", "completed", 3, 0), new WorkflowStageStateCount("parse", "completed", 1, 0)],
            deadLetters: 2, handoffs: [new WorkflowRunHandoffDefinition("fetch", "parse")]));

        Assert.Equal(WorkflowRunReconciliationStatuses.NeedsAttention, projection.Status);
        Assert.False(projection.CompletionProven);
        Assert.Equal(WorkflowRunReconciliationActionCodes.InspectRecovery, projection.RecommendedAction);
        Assert.Contains(projection.Issues, i => i.Code == WorkflowRunReconciliationIssueCodes.QueueDeadLetter && i.Count == 2);
        var handoff = Assert.Single(projection.Handoffs);
        Assert.Equal("gap", handoff.Status);
        Assert.Equal(2, handoff.EstimatedGapCount);
    }

    [Fact]
    public void Active_ledger_work_keeps_the_run_running_and_negative_counts_are_rejected()
    {
        var running = WorkflowRunReconciliationProjector.Project(
            Input("running", [new WorkflowStageStateCount("fetch", "running", 2, 0)]));
        // Ledger work still in the running state keeps the run Running with active work.
        Assert.Equal(WorkflowRunReconciliationStatuses.Running, running.Status);
        Assert.True(running.HasActiveWork);

        // A negative stage count throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => WorkflowRunReconciliationProjector.Project(
            Input("running", [new WorkflowStageStateCount("fetch", "running", -1, 0)])));
    }
}
