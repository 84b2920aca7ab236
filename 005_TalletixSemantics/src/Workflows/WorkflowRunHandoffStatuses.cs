namespace Talletix.Semantics.Workflows;

/// <summary>
/// Status vocabulary shared by workflow handoff reconciliation. Values stay independent of worker,
/// queue, runner, or UI code so supervised stages can aggregate the same bounded facts.
/// </summary>
public static class WorkflowRunHandoffStatuses
{
    public const string Unscoped = "unscoped";
    /// <summary>
    /// Same spelling as WorkflowRunReconciliationStatuses.NoRun, but a separate constant; editing
    /// one does not change the other.
    /// </summary>
    public const string NoRun = "no-run";
    public const string Gap = "gap";
    public const string DownstreamProblem = "downstream-problem";
    public const string Observed = "observed";
    public const string Waiting = "waiting";
    public const string NoActivity = "no-activity";
}
