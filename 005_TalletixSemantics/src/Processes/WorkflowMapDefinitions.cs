/*
 * Immutable records for the workflow map manifest as declared: a versioned list of systems, each
 * holding pipelines and module groups. Pipelines name their workflows, operations, stages, queues,
 * workers, modules and module groups by plain string ids, and list handoffs.
 */
namespace Talletix.Semantics.Processes;

/// <summary>The parsed workflow map manifest: its version and the systems it declares.</summary>
public sealed record WorkflowMapManifest(int Version, IReadOnlyList<WorkflowMapSystemDefinition> Systems);

public sealed record WorkflowMapSystemDefinition(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<WorkflowMapPipelineDefinition> Pipelines,
    IReadOnlyList<WorkflowMapModuleGroupDefinition> ModuleGroups);

public sealed record WorkflowMapPipelineDefinition(
    string Id,
    string Title,
    string WorkflowName,
    string LedgerWorkflowName,
    IReadOnlyList<string> Operations,
    IReadOnlyList<string> Stages,
    IReadOnlyList<string> Queues,
    IReadOnlyList<string> Workers,
    IReadOnlyList<string> ModuleGroups,
    IReadOnlyList<string> Modules,
    IReadOnlyList<WorkflowMapHandoffDefinition> Handoffs);

public sealed record WorkflowMapModuleGroupDefinition(
    string Id,
    string Title,
    string Role,
    string Description,
    IReadOnlyList<string> WorkflowNames,
    IReadOnlyList<string> WorkflowNamePatterns,
    IReadOnlyList<string> ExcludeWorkflowNames);

/// <summary>
/// ViaQueue may be null. The handoff then names no queue it passes through.
/// </summary>
public sealed record WorkflowMapHandoffDefinition(string From, string To, string? ViaQueue, string Description);
