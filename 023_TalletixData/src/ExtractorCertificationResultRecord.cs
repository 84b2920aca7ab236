using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Typed write envelope for a persisted extractor-certification result document.
/// </summary>
/// <param name="Key">Stable certification document key.</param>
/// <param name="Collection">Target document collection.</param>
/// <param name="Schema">Certification document schema identifier.</param>
/// <param name="RunId">Certification run identifier.</param>
/// <param name="ExtractorId">Certified extractor identifier.</param>
/// <param name="Mode">Normalized certification mode.</param>
/// <param name="Status">Normalized certification status.</param>
/// <param name="HealthState">Normalized operational health state.</param>
/// <param name="StartedAt">Certification start timestamp when known.</param>
/// <param name="FinishedAt">Certification finish timestamp when known.</param>
/// <param name="TestedAt">Preferred display timestamp for the run.</param>
/// <param name="ValidatedAt">Timestamp for validation-oriented rollups when present.</param>
/// <param name="BrokenAt">Timestamp for broken-state rollups when present.</param>
/// <param name="InconclusiveAt">Timestamp for inconclusive-state rollups when present.</param>
/// <param name="ItemCount">Optional discovered item count promoted from item-level results when that count is current.</param>
/// <param name="ActionNeeded">Operator action hint when the current evidence yielded one.</param>
/// <param name="ErrorClass">Normalized error classification when the current run failed or resolved to broken.</param>
/// <param name="ErrorMessage">Display-oriented error detail when the current run failed or resolved to broken.</param>
/// <param name="InputSummary">Run input summary payload.</param>
/// <param name="ItemSamples">Representative item-level result samples.</param>
/// <param name="EvidenceSummary">Concrete evidence summary payload.</param>
/// <param name="Diagnostics">Diagnostic entries captured for the run.</param>
/// <param name="SourceKind">Normalized provenance for the certification result. Defaults to
/// <c>standaloneCertification</c>.</param>
/// <param name="Origin">Certification execution origin such as <c>extractor</c>.</param>
/// <param name="PipelineRunId">Optional discovery-stage run identifier when the result was produced from a pipeline execution.</param>
/// <param name="PipelineId">Optional linked pipeline identifier.</param>
/// <param name="PipelineStageId">Optional linked pipeline-stage identifier.</param>
/// <param name="EligibleForExtractorLatest">Whether the row may own global extractor-latest duration and item-count rollups.</param>
/// <param name="LatestRollupReason">Explains the current timing/item-count rollup eligibility decision.</param>
/// <param name="DiscoveryStage">Owning discovery-stage checkpoint payload when the result was produced from a linked pipeline run.</param>
/// <param name="LinkedStages">Additional linked processing-stage checkpoint payloads for the same execution.</param>
public sealed record ExtractorCertificationResultRecord(
    string Key,
    string Collection,
    string Schema,
    string RunId,
    string ExtractorId,
    string Mode,
    string Status,
    string HealthState,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset? TestedAt,
    DateTimeOffset? ValidatedAt,
    DateTimeOffset? BrokenAt,
    DateTimeOffset? InconclusiveAt,
    int? ItemCount,
    string? ActionNeeded,
    string? ErrorClass,
    string? ErrorMessage,
    ExtractorCertificationJsonPayload InputSummary,
    IReadOnlyList<ExtractorCertificationJsonPayload> ItemSamples,
    ExtractorCertificationJsonPayload EvidenceSummary,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    string SourceKind = "standaloneCertification",
    string Origin = "extractor",
    string? PipelineRunId = null,
    string? PipelineId = null,
    string? PipelineStageId = null,
    bool EligibleForExtractorLatest = true,
    string LatestRollupReason = "standalone_certification_updates_extractor_latest",
    ExtractorCertificationJsonPayload? DiscoveryStage = null,
    ExtractorCertificationJsonPayload? LinkedStages = null);
