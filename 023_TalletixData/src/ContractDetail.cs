using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Record equality compares Diagnostics by reference, so two summaries holding equal but separate
/// lists are not equal.
/// </summary>
public sealed record PipelineValidationGateSummary(
    string Id,
    string PipelineId,
    string StageId,
    string Label,
    string Description,
    string WorkflowName,
    string PipelineStatus,
    PipelineValidationGateSchemaSummary Schema,
    PipelineValidationGateRuleSummary Rules,
    ExtractorContractEndpointSummary InputEndpoint,
    ExtractorContractEndpointSummary OutputEndpoint,
    bool ContractBacked,
    bool PipelineReady,
    string ValidationState,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<PipelineValidationGateDiagnostic> Diagnostics);

/// <summary>
/// GateCount and PipelineReadyCount are stored as given; the record does not derive or check them
/// against Gates.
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
