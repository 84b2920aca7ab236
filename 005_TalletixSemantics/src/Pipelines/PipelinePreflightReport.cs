using Talletix.Semantics.Destinations;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Read-only preflight of one pipeline: each stage's resolved contracts, each edge's compatibility,
/// the mutations and requirements a future run would need, and the blockers, warnings and next
/// actions. Found is false, and Pipeline null, for an unknown id. Nothing here runs the pipeline.
/// </summary>
public sealed record PipelinePreflightReport(
    string? WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    bool Found,
    string PipelineId,
    PipelineRecord? Pipeline,
    bool PreflightReady,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelinePreflightStageReport> Stages,
    IReadOnlyList<PipelinePreflightEdgeReport> Edges,
    IReadOnlyList<PipelineExpectedMutation> ExpectedMutations,
    IReadOnlyList<PipelineRequirement> RequiredCapabilities,
    IReadOnlyList<PipelineRequirement> RequiredPolicyCategories,
    IReadOnlyList<PipelineSecretRequirement> RequiredSecrets,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> NextActions);

/// <summary>Counts of pipeline diagnostics by severity; HasErrors is true for one or more errors.</summary>
public sealed record PipelineDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);

/// <summary>
/// The change a stage would make if the pipeline ran: mutation kind against a target, with the
/// capabilities, policy categories and secrets it needs. WorkflowStageSource names where
/// WorkflowStage came from, or "unavailable".
/// </summary>
public sealed record PipelineExpectedMutation(
    string StageId,
    string? DestinationId,
    string Kind,
    string Target,
    string? SchemaPath,
    string Description,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<DestinationSecretRequirement> RequiredSecrets,
    string? WorkflowName,
    string? WorkflowStage,
    string WorkflowStageSource);

/// <summary>A capability or policy category (Kind "capability" or "policy") one stage requires.</summary>
public sealed record PipelineRequirement(string StageId, string Kind, string Name, string Message);

/// <summary>Secret metadata one stage requires; only names and aliases, never values.</summary>
public sealed record PipelineSecretRequirement(
    string StageId,
    string Name,
    string? Alias,
    string? Purpose,
    bool Required,
    string Message);
