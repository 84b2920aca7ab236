/*
 * Holds one immutable snapshot of the workspace, its manifest, operations, manifest issues and
 * control room state.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record WorkflowOperationsState(
    bool WorkspaceOpen,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string ManifestPath,
    bool ManifestExists,
    IReadOnlyList<WorkflowOperationState> Operations,
    IReadOnlyList<WorkflowOperationsManifestIssue> Issues,
    WorkflowControlRoomState ControlRoom,
    string EmptyStateText);
