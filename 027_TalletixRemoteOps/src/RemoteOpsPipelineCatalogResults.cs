/*
 * Two positional records carry remote-ops results: the lookup of one pipeline by id and the
 * validation of a workspace's pipelines, each with workspace and manifest state, a diagnostics
 * summary and generated rollout diagnostics.
 */
using System.Collections.Generic;
using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.RemoteOps;

/// <summary>
/// Found and Item are separate members, and the record does not tie them together.
/// </summary>
public sealed record RemoteOpsPipelineDetailResult(
    string WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string? ManifestPath,
    bool Found,
    string Id,
    PipelineRecord? Item,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics);

/// <summary>
/// Issues lists individual pipeline diagnostics, while Diagnostics holds only their summary.
/// </summary>
public sealed record RemoteOpsPipelineValidationResult(
    string WorkspaceName,
    string? WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string? ManifestPath,
    int PipelineCount,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineDiagnostic> Issues,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics);
