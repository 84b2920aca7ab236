/*
 * Holds one workflow operation's settings and live state, and derives short display strings from
 * its lists and nested states. Each summary property is recomputed on every read from the
 * positional members; nothing is cached. Empty lists produce fixed placeholder text instead of
 * zero counts. MapContext is the only optional member, and the module-progress summary depends on
 * it.
 */
using Talletix.Semantics.Processes;
namespace Talletix.Services;

/// <summary>
/// MapContext defaults to null, so callers may omit it. The summaries read the list members
/// directly, so a null list would throw when its summary is read.
/// </summary>
public sealed record WorkflowOperationState(
    string Id,
    string Title,
    string WorkflowName,
    bool WorkflowKnown,
    WorkflowOperationStatus Status,
    string CurrentRecommendation,
    string Description,
    string Summary,
    IReadOnlyList<string> Prerequisites,
    string EntryScript,
    string ResolvedEntryScriptPath,
    bool LedgerRequired,
    IReadOnlyList<string> ExpectedQueues,
    IReadOnlyList<string> ExpectedWorkerPools,
    IReadOnlyList<string> RelatedWorkflows,
    IReadOnlyList<string> RelatedQueues,
    IReadOnlyList<string> RelatedLedgerStages,
    IReadOnlyList<WorkflowOperationHandoffState> Handoffs,
    IReadOnlyList<string> RelatedConsoles,
    IReadOnlyList<string> Tags,
    WorkflowOperationHelpState Help,
    IReadOnlyList<WorkflowOperationQueueState> QueueStates,
    IReadOnlyList<WorkflowOperationWorkerState> WorkerStates,
    WorkflowOperationLedgerState LedgerState,
    IReadOnlyList<WorkflowOperationPreflightCheck> PreflightChecks,
    bool CanStart,
    IReadOnlyList<WorkflowOperationPhaseState> PhaseStates,
    IReadOnlyList<WorkflowOperationActionState> ActionStates,
    IReadOnlyList<WorkflowOperationFocusAreaState> FocusAreas,
    IReadOnlyList<WorkflowOperationAttentionGroup> AttentionGroups,
    IReadOnlyList<WorkflowOperationModuleProgress> ModuleProgressRows,
    WorkflowOperationMapContext MapContext = null)
{
    /// <summary>
    /// Any value not listed here, including an integer cast outside the enum, falls through to
    /// "Unknown".
    /// </summary>
    public string StatusText => Status switch
    {
        WorkflowOperationStatus.Ready => "Ready",
        WorkflowOperationStatus.Running => "Running",
        WorkflowOperationStatus.Paused => "Paused",
        WorkflowOperationStatus.Resumable => "Resumable",
        WorkflowOperationStatus.NeedsAttention => "Needs Attention",
        WorkflowOperationStatus.Blocked => "Blocked",
        WorkflowOperationStatus.Complete => "Complete",
        _ => "Unknown"
    };

    /// <summary>
    /// Each state is counted by its Exists flag. For example, three queue states with two existing
    /// give "2 present, 1 missing".
    /// </summary>
    public string QueueSummaryText => QueueStates.Count == 0
        ? "No expected queues"
        : $"{QueueStates.Count(item => item.Exists)} present, {QueueStates.Count(item => !item.Exists)} missing";

    public string WorkerSummaryText => WorkerStates.Count == 0
        ? "No expected workers"
        : $"{WorkerStates.Count(item => item.Exists)} known, {WorkerStates.Count(item => !item.Exists)} missing";

    /// <summary>
    /// An empty list yields an empty string here, unlike PrerequisitesText, which yields "Not
    /// specified.".
    /// </summary>
    public string RelatedWorkflowSummaryText => FormatInlineList(RelatedWorkflows);
    public string RelatedQueueSummaryText => FormatInlineList(RelatedQueues);
    public string RelatedLedgerStageSummaryText => FormatInlineList(RelatedLedgerStages);

    /// <summary>
    /// A null LedgerState is checked before Error. A non-null Error replaces the counts entirely.
    /// </summary>
    public string LedgerSummaryText => LedgerState is null
        ? "Ledger unavailable"
        : LedgerState.Error is null
            ? $"{LedgerState.TotalItems} item(s), attention {LedgerState.AttentionCount}, retry-ready {LedgerState.RetryReadyCount}"
            : "Ledger error: " + LedgerState.Error;

    /// <summary>
    /// Counts are summed across all phases. For example, phases with 2 and 3 pending give "5
    /// pending".
    /// </summary>
    public string PhaseSummaryText => PhaseStates.Count == 0
        ? "No phases"
        : $"{PhaseStates.Count} phase(s), {PhaseStates.Sum(phase => phase.PendingCount)} pending, {PhaseStates.Sum(phase => phase.RunningCount)} running, {PhaseStates.Sum(phase => phase.ProblemCount)} problem(s)";

    /// <summary>
    /// The row counts are only reported when a map context is present.
    /// </summary>
    public string ModuleProgressSummaryText => MapContext is null
        ? "No module map"
        : BuildModuleProgressSummaryText();

    public string AttentionSummaryText => AttentionGroups.Count == 0
        ? "No attention groups"
        : $"{AttentionGroups.Count} attention group(s), {AttentionGroups.Sum(group => group.Count)} item(s)/issue(s)";

    public string PrerequisitesText => FormatList(Prerequisites);

    private static string FormatInlineList(IReadOnlyList<string> values)
        => values.Count == 0
            ? string.Empty
            : string.Join(", ", values);

    private string BuildModuleProgressSummaryText()
    {
        // When more modules matched than are shown, the shown row count is appended, as in "40
        // module(s); showing 25".
        string prefix = MapContext.HasMoreMatchedModules
            ? $"{MapContext.MatchedModuleCount} module(s); showing {ModuleProgressRows.Count}"
            : $"{MapContext.MatchedModuleCount} module(s)";

        if (ModuleProgressRows.Count == 0)
        {
            return prefix;
        }

        // A row with AttemptedCount above zero counts as attempted, and one at exactly zero counts
        // as not attempted. Completed and problem rows are judged separately, so one row can be
        // counted in several categories.
        int attempted = ModuleProgressRows.Count(module => module.AttemptedCount > 0);
        int completed = ModuleProgressRows.Count(module => module.CompletedCount > 0);
        int notAttempted = ModuleProgressRows.Count(module => module.AttemptedCount == 0);
        int problems = ModuleProgressRows.Count(module => module.ProblemCount > 0);

        return $"{prefix}, {attempted} attempted, {completed} completed, {notAttempted} not attempted, {problems} problem(s)";
    }

    /// <summary>
    /// Each value goes on its own line prefixed with "- ". For example, ["A","B"] becomes "- A", a
    /// newline, then "- B".
    /// </summary>
    private static string FormatList(IReadOnlyList<string> values)
        => values.Count == 0
            ? "Not specified."
            : string.Join(Environment.NewLine, values.Select(value => "- " + value));
}
