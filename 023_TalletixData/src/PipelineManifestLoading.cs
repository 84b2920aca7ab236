using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// One rollout diagnostic for a generated pipeline template.
/// </summary>
/// <param name="GeneratorId">Identifier of the generator.</param>
/// <param name="ExtractorId">Identifier of the extractor.</param>
/// <param name="SourcePath">Source path the template came from.</param>
/// <param name="Selected">True when the generated pipeline was selected.</param>
/// <param name="PipelineId">Identifier of the generated pipeline.</param>
/// <param name="Reason">Reason for the rollout decision.</param>
public sealed record PipelineGeneratedRolloutDiagnostic(string GeneratorId, string ExtractorId, string SourcePath, bool Selected, string PipelineId, string Reason);

/// <summary>
/// Immutable parsing and validation result for a versioned pipeline manifest.
/// </summary>
/// <param name="ManifestPath">Manifest path that was loaded or inspected.</param>
/// <param name="Exists">True when the manifest file existed at the time of the load attempt.</param>
/// <param name="Manifest">Parsed manifest container, or null when the file was missing/invalid.</param>
/// <param name="Pipelines">Read-only normalized pipeline records defined by the manifest.</param>
/// <param name="Issues">Read-only manifest parsing and validation diagnostics.</param>
/// <param name="GeneratedDiagnostics">Read-only generated template rollout diagnostics.</param>
public sealed record PipelineManifestLoadResult(
    string ManifestPath,
    bool Exists,
    PipelineManifest? Manifest,
    IReadOnlyList<PipelineRecord> Pipelines,
    IReadOnlyList<PipelineDiagnostic> Issues,
    IReadOnlyList<PipelineGeneratedRolloutDiagnostic> GeneratedDiagnostics)
{
    /// <summary>
    /// Gets the number of error diagnostics.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Error);

    /// <summary>
    /// Gets the number of warning diagnostics.
    /// </summary>
    public int WarningCount => Issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Warning);

    /// <summary>
    /// Gets the number of informational diagnostics.
    /// </summary>
    public int InfoCount => Issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Info);

    /// <summary>
    /// Gets a value indicating whether this load has error diagnostics.
    /// </summary>
    public bool HasErrors => ErrorCount > 0;
}
