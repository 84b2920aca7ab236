/*
 * Immutable records holding the result of reconciling one workflow run: status flags, a
 * recommended action code, tallies, handoffs and issues.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// As a positional record, value equality covers every member, but the two lists compare through
/// their own Equals, which for ordinary lists means identity.
/// </summary>
public sealed record RemoteOpsWorkflowRunReconciliation(
    string RunId,
    string Status,
    bool CoverageComplete,
    bool FactsAreExactRunScoped,
    bool CompletionProven,
    bool HasActiveWork,
    bool RequiresAttention,
    string RecommendedActionCode,
    RemoteOpsWorkflowRunReconciliationCounts Counts,
    IReadOnlyList<RemoteOpsWorkflowRunHandoff> Handoffs,
    IReadOnlyList<RemoteOpsWorkflowRunReconciliationIssue> Issues);

/// <summary>
/// Counts are stored as given, so negatives are not rejected, and AreMutuallyExclusive is never
/// derived from the other numbers.
/// </summary>
public sealed record RemoteOpsWorkflowRunReconciliationCounts(
    int LedgerItems,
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
    int DownstreamFailed,
    bool AreMutuallyExclusive);
