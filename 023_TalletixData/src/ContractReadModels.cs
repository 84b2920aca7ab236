using System.Text.Json;
using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

public sealed record ExtractorContractDiagnostic(
    ExtractorContractDiagnosticSeverity Severity,
    string Message,
    string? ExtractorId = null,
    string? Field = null);

public sealed record ExtractorContractDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);

/// <summary>
/// The extractor contracts of the open workspace, as read from its extractor manifest.
/// </summary>
public sealed record ExtractorContractReadResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int ContractCount,
    int PipelineReadyCount,
    IReadOnlyList<ExtractorContractSummary> Contracts,
    ExtractorContractDiagnosticsSummary Diagnostics);

public sealed record ExtractorContractValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int ContractCount,
    int PipelineReadyCount,
    ExtractorContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<ExtractorContractDiagnostic> Issues);

/// <summary>
/// Whether a source endpoint's output fits a target endpoint's input. Compatibility is
/// "compatible", "incompatible" or "unknown"; Confidence tells what the verdict rests on
/// (e.g. "schema", "type", "none").
/// </summary>
public sealed record ExtractorPipelineCompatibilityResult(
    string Compatibility,
    string Confidence,
    bool Compatible,
    IReadOnlyList<string> Reasons,
    ExtractorContractEndpointSummary Source,
    ExtractorContractEndpointSummary Target);

public enum DestinationContractDiagnosticSeverity
{
    Info = 0,
    Warning,
    Error
}

public sealed record DestinationContractDiagnostic(
    DestinationContractDiagnosticSeverity Severity,
    string Message,
    string? DestinationId = null,
    string? Field = null);

public sealed record DestinationContractDiagnosticsSummary(int ErrorCount, int WarningCount, int InfoCount, bool HasErrors);

/// <summary>
/// The destination contracts of the open workspace, as read from its destinations.json.
/// </summary>
public sealed record DestinationContractReadResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    DateTimeOffset GeneratedAt,
    int DestinationCount,
    int PipelineReadyCount,
    IReadOnlyList<DestinationContractSummary> Destinations,
    DestinationContractDiagnosticsSummary Diagnostics);

public sealed record DestinationContractValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int DestinationCount,
    int PipelineReadyCount,
    DestinationContractDiagnosticsSummary Diagnostics,
    IReadOnlyList<DestinationContractDiagnostic> Issues);

public sealed record PipelineValidationGateValidationResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool ManifestExists,
    string ManifestPath,
    int GateCount,
    int PipelineReadyCount,
    PipelineValidationGateDiagnosticsSummary Diagnostics,
    IReadOnlyList<PipelineValidationGateDiagnostic> Issues);

/// <summary>
/// A sample to check against a validation gate, named by gate id or by pipeline and stage ids.
/// </summary>
public sealed record PipelineValidationSampleCheckRequest(
    string? GateId,
    string? PipelineId,
    string? StageId,
    JsonElement Sample);

public sealed record PipelineValidationSampleCheckResult(
    string GateId,
    string PipelineId,
    string StageId,
    bool Valid,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<PipelineValidationGateDiagnostic> Diagnostics);

/// <summary>
/// A sample run through a mapper: the mapped output (when asked for) and what went wrong.
/// </summary>
public sealed record PipelineMapperSampleTransformResult(
    string MapperId,
    string PipelineId,
    string StageId,
    bool Success,
    int InputItemCount,
    int OutputItemCount,
    JsonElement? Output,
    IReadOnlyList<PipelineMapperDiagnostic> Diagnostics);
