using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// Structural execution result returned by the strict 0.9.2 extractor certification loop.
/// </summary>
public sealed record ExtractorCertificationExecutionResult(
    string RunId,
    string ExtractorId,
    string State,
    string Status,
    string HealthState,
    int? ItemCount,
    IReadOnlyList<JsonElement> Items,
    bool ItemsTruncated,
    IReadOnlyList<JsonElement> ItemSamples,
    JsonElement? InputSummary,
    JsonElement? EvidenceSummary,
    string? ErrorClass,
    string? ErrorMessage,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    ExtractorCertificationProvenance? Provenance = null,
    ExtractorCertificationStageStatus? DiscoveryStage = null,
    IReadOnlyList<ExtractorCertificationLinkedStageResult>? LinkedStages = null);

/// <summary>
/// Bounded discovery-stage status exposed without raw evidence rows.
/// </summary>
public sealed record ExtractorCertificationStageStatus(
    string? StageId,
    string? ExtractorId,
    string State,
    string Status,
    string HealthState,
    int? ItemCount,
    bool? TraversalComplete,
    bool? Truncated);
