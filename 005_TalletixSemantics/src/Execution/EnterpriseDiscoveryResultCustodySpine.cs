/*
 * Immutable value records: traversal counts for a discovery pass, a seal that pairs those facts
 * with attempt, batch, record and hash fields, and a transition outcome with flags, a checkpoint
 * and an optional receipt.
 */
namespace Talletix.Semantics.Execution;

/// <summary>
/// The counts default to null, so a count that was never supplied stays distinguishable from zero.
/// </summary>
public sealed record EnterpriseDiscoveryTraversalFacts(
    bool SourceObserved,
    bool TraversalComplete,
    bool Truncated,
    long? PagesVisited = null,
    long? TotalPagesObserved = null,
    long? SectionsVisited = null,
    long? TotalSectionsObserved = null,
    long? SourceResultCount = null,
    long? UniqueItemCount = null,
    long? DuplicateItemCount = null);

public sealed record EnterpriseDiscoveryResultSeal(
    string WorkInputSha256,
    int AttemptNumber,
    long BatchCount,
    long RecordCount,
    string HeadSha256,
    EnterpriseDiscoveryTraversalFacts Traversal);

/// <summary>
/// Receipt defaults to null when a caller omits it.
/// </summary>
public sealed record EnterpriseDiscoveryResultTransition(
    bool Accepted,
    bool IdempotentReplay,
    string FailureCode,
    EnterpriseDiscoveryResultCheckpoint Checkpoint,
    EnterpriseDiscoveryResultReceipt Receipt = null);
