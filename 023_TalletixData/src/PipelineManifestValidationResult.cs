/*
 * Immutable record holding the outcome of validating a workspace's pipeline manifest.
 */
using System.Collections.Generic;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Unlike the read result, it has no GeneratedAt or pipeline list, only a count, a summary and the
/// individual issues.
/// </summary>
public sealed record PipelineManifestValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int PipelineCount,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineDiagnostic> Issues,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics)
{
}
