/*
 * Immutable records carrying the input for projecting a workflow map: a scope, workspace and
 * manifest state, and snapshots of systems, issues, operations, queues, workers and ledgers.
 */
namespace Talletix.Semantics.Processes;

/// <summary>
/// Optional identifiers default to null, so a scope may name only its host mode.
/// </summary>
public sealed record WorkflowMapProjectionScope(
    string HostMode,
    string? TenantId = null,
    string? WorkspaceId = null,
    string? WorkspaceRevisionId = null)
{
    /// <summary>
    /// Created once and reused; record value equality makes any new("local") without ids equal to
    /// it.
    /// </summary>
    public static WorkflowMapProjectionScope Local { get; } = new("local");
}

/// <summary>
/// RuntimeAvailable defaults to true when callers omit it.
/// </summary>
public sealed record WorkflowMapProjectionInput(
    WorkflowMapProjectionScope Scope,
    bool WorkspaceOpen,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string ManifestPath,
    bool ManifestExists,
    IReadOnlyList<WorkflowMapSystemDefinition> Systems,
    IReadOnlyList<WorkflowMapIssue> Issues,
    IReadOnlyList<string> WorkflowNames,
    IReadOnlyList<WorkflowMapOperationSnapshot> Operations,
    IReadOnlyList<WorkflowMapQueueSnapshot> Queues,
    IReadOnlyList<WorkflowMapWorkerSnapshot> Workers,
    IReadOnlyList<WorkflowMapLedgerSummary> LedgerSummaries,
    bool RuntimeAvailable = true);

public sealed record WorkflowMapOperationSnapshot(
    string Id,
    string Title,
    string WorkflowName);

/// <summary>
/// Counts are kept per item state: pending, checked out, completed and dead-lettered.
/// </summary>
public sealed record WorkflowMapQueueSnapshot(
    string Name,
    int PendingCount,
    int CheckedOutCount,
    int CompletedCount,
    int DeadLetterCount);
