/*
 * Immutable records describing a workflow map: the top-level state holds systems, issues and
 * per-operation contexts keyed by string, and each system nests pipelines whose queues, workers,
 * handoffs and ledger summary are also records.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// As a positional record, equality compares each member with its own Equals, so the list and
/// dictionary members match only if their instances do.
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
    string EmptyStateText);

public sealed record WorkflowMapSystemState(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<WorkflowMapPipelineState> Pipelines,
    IReadOnlyList<WorkflowMapModuleGroupState> ModuleGroups);

/// <summary>
/// Module groups appear here and also on the owning system, so groups can sit at either level.
/// </summary>
public sealed record WorkflowMapPipelineState(
    string Id,
    string Title,
    string WorkflowName,
    bool WorkflowExists,
    string LedgerWorkflowName,
    bool LedgerWorkflowExists,
    IReadOnlyList<WorkflowMapOperationLinkState> Operations,
    IReadOnlyList<string> Stages,
    IReadOnlyList<WorkflowMapQueueState> Queues,
    IReadOnlyList<WorkflowMapWorkerState> Workers,
    IReadOnlyList<WorkflowMapModuleGroupState> ModuleGroups,
    IReadOnlyList<WorkflowMapHandoffState> Handoffs,
    WorkflowMapLedgerSummary LedgerSummary);
