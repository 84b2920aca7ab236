/*
 * Immutable record holding the outcome of reading a workspace's pipeline manifest, with its
 * pipelines and diagnostics.
 */
using System;
using System.Collections.Generic;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// PipelineCount is its own positional value, and nothing here ties it to Pipelines.Count.
/// </summary>
public sealed record PipelineManifestReadResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int PipelineCount,
    IReadOnlyList<PipelineRecord> Pipelines,
    PipelineDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics)
{
}
