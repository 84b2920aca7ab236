/*
 * Immutable records carrying workflow map data: workspace and manifest details, systems with their
 * pipelines and module groups, issues, and operation contexts keyed by string.
 */
using System.Collections.Generic;

namespace Talletix.Semantics.Processes;

/// <summary>
/// The last two parameters are optional; omitted, Scope is null and RuntimeAvailable is true.
/// </summary>
public sealed record WorkflowMapState(
    bool WorkspaceOpen,
    string WorkspaceName,
    string WorkspacePath,
    string ActiveWorkflowName,
    string ManifestPath,
    bool ManifestExists,
    IReadOnlyList<WorkflowMapSystemState> Systems,
    IReadOnlyList<WorkflowMapIssue> Issues,
    IReadOnlyDictionary<string, WorkflowOperationMapContext> OperationContexts,
    string EmptyStateText,
    WorkflowMapProjectionScope? Scope = null,
    bool RuntimeAvailable = true);

public sealed record WorkflowMapSystemState(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<WorkflowMapPipelineState> Pipelines,
    IReadOnlyList<WorkflowMapModuleGroupState> ModuleGroups);
