/*
 * Immutable records that carry remote-operation answers about the workspace and its workflows. A
 * workflow list result wraps per-workflow summaries, and the control-room result pairs a workspace
 * with a snapshot, a schema version and a generation time.
 */
namespace Talletix.RemoteOps;

/// <summary>
/// Answer to workspace.info; with no open workspace every name is null and every flag false.
/// </summary>
public sealed record RemoteOpsWorkspaceInfo(
    bool WorkspaceOpen,
    string? Name,
    string? RootPath,
    string? ActiveWorkflowName,
    int WorkflowCount,
    bool StoreAvailable,
    bool QueueAvailable,
    bool SearchAvailable,
    bool WorkflowLedgerAvailable);

/// <summary>
/// The element type of a workflow list result's Items.
/// </summary>
public sealed record RemoteOpsWorkflowSummary(
    string Name,
    string Path,
    bool Enabled,
    bool Active,
    bool HasEvents,
    bool HasWorkers,
    bool HasViews,
    bool HasTools,
    int ScriptCount,
    string Summary);

public sealed record RemoteOpsWorkflowListResult(
    string WorkspaceName,
    string WorkspacePath,
    string? ActiveWorkflowName,
    int TotalCount,
    IReadOnlyList<RemoteOpsWorkflowSummary> Items);

/// <summary>
/// SchemaVersion labels the shape of this result.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomResult(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    RemoteOpsWorkflowControlRoomWorkspace Workspace,
    RemoteOpsWorkflowControlRoomSnapshot ControlRoom);
