namespace Talletix.RemoteOps;

/// <summary>
/// Workflow Consistency sample pairing one queue-control row with the workflow
/// ledger row that represents the same item.
/// </summary>
public sealed record RemoteOpsWorkflowConsistencySample(
    string QueueName,
    string QueueItemId,
    string QueueRowSource,
    string LedgerItemId,
    string ItemKey,
    string Stage,
    string State,
    string Message);

/// <summary>Recommended action returned by the Workflow Consistency summary workflow.</summary>
public sealed record RemoteOpsWorkflowConsistencyRecommendedAction(
    string ActionKind,
    string Title,
    int CandidateCount,
    string Message);
