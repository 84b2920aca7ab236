/*
 * Holds, as one immutable value, the result of reading a workspace's pipeline validation gates:
 * workspace and manifest state, generation time, counts, gate summaries and diagnostics.
 */
using System;
using System.Collections.Generic;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Extractors;

namespace Talletix.Data;

/// <summary>
/// Positional record, so each of the ten values is set only through the constructor and exposed as
/// an init-only property.
/// </summary>
public sealed record PipelineValidationGateReadResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int GateCount,
    int PipelineReadyCount,
    IReadOnlyList<PipelineValidationGateSummary> Gates,
    PipelineValidationGateDiagnosticsSummary Diagnostics);
