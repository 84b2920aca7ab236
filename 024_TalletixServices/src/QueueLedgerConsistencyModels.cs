using Talletix.Semantics.Workflows;

namespace Talletix.Services;

/// <summary>
/// Which work to compare: the ledger items of a workflow (optionally one run and stage) against the
/// rows of the named queues, or of every queue when QueueNames is null. Scan limits bound each side;
/// SampleLimit bounds the issues returned, not the counts.
/// </summary>
public sealed record QueueLedgerConsistencyRequest
{
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? Stage { get; init; }
    public IReadOnlyList<string>? QueueNames { get; init; }
    public bool IncludeDeadLetters { get; init; }
    public int QueueScanLimit { get; init; } = 5000;
    public int LedgerScanLimit { get; init; } = 5000;
    public int SampleLimit { get; init; } = QueueLedgerConsistencyLimits.DefaultSampleLimit;
}

/// <summary>One kind of drift and how many rows or items show it.</summary>
public sealed record QueueLedgerConsistencyBucket(string Kind, string Title, int Count, string Message);

/// <summary>
/// One sampled finding. QueueRowSource is where the queue row was read (pending, checked_out,
/// dead_letter) or "ledger" when no row was found.
/// </summary>
public sealed record QueueLedgerConsistencyIssue(
    string Kind,
    string QueueName,
    string? QueueItemId,
    string QueueRowSource,
    string? LedgerItemId,
    string? ItemKey,
    string? Stage,
    string? State,
    string Message);

/// <summary>A recovery action kind (QueueLedgerConsistencyActionKinds) that would address a bucket.</summary>
public sealed record QueueLedgerConsistencyRecommendedAction(string ActionKind, string Title, int CandidateCount, string Message);

public sealed record QueueLedgerConsistencyReport(
    DateTimeOffset GeneratedAt,
    string? WorkflowName,
    string? RunId,
    IReadOnlyList<string> QueueNames,
    int QueueRowsScanned,
    int LedgerItemsScanned,
    bool QueueScanTruncated,
    bool LedgerScanTruncated,
    IReadOnlyList<QueueLedgerConsistencyBucket> Buckets,
    IReadOnlyList<QueueLedgerConsistencyIssue> Issues,
    IReadOnlyList<QueueLedgerConsistencyRecommendedAction> RecommendedActions);

/// <summary>
/// A ledger item a recovery action could act on. QueueName is null for missing queue work whose
/// queue is not known; LeaseOwner is the running item's current lease.
/// </summary>
public sealed record QueueLedgerRecoveryCandidate(
    string LedgerItemId,
    string ItemKey,
    string? RunId,
    string? QueueName,
    string? QueueItemId,
    string? LeaseOwner,
    string Stage,
    string State,
    string Message);

/// <summary>All candidates of one scan, by action kind, with the malformed queue rows beside them.</summary>
public sealed record QueueLedgerRecoveryCandidateSet(
    IReadOnlyList<QueueLedgerRecoveryCandidate> RunningBackedByPendingQueue,
    IReadOnlyList<QueueLedgerRecoveryCandidate> ExpiredRunning,
    IReadOnlyList<QueueLedgerRecoveryCandidate> MissingQueueWork,
    IReadOnlyList<QueueLedgerConsistencyIssue> MalformedQueueItems);
