/*
 * Bundles the facts a workflow control-room projection reads: the active workflow's name, lists of
 * operation, queue and worker facts, and single ledger, captured-results and failure facts.
 */
namespace Talletix.Semantics.Workflows;

/// <summary>
/// The positional record requires every fact at construction.
/// </summary>
public sealed record WorkflowControlRoomProjectionInput(
    string ActiveWorkflowName,
    IReadOnlyList<WorkflowControlRoomOperationFact> Operations,
    IReadOnlyList<WorkflowControlRoomQueueFact> Queues,
    IReadOnlyList<WorkflowControlRoomWorkerFact> Workers,
    WorkflowControlRoomLedgerFact Ledger,
    WorkflowControlRoomCapturedResultsFact CapturedResults,
    WorkflowControlRoomFailureFact RecentFailures);

/// <summary>
/// Each operation holds its latest run id and a list of attention groups.
/// </summary>
public sealed record WorkflowControlRoomOperationFact(
    string Id,
    string Title,
    bool HasEntryScript,
    string LatestRunId,
    IReadOnlyList<WorkflowControlRoomAttentionFact> AttentionGroups);
