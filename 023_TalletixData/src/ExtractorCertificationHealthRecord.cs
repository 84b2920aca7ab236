/*
 * Holds one immutable health snapshot of a certifiable extractor: its descriptor flags, the
 * outcome and timestamps of its last test run, the latest error and item count, JSON payload
 * summaries, samples and diagnostics. Trailing defaults describe a standalone certification run
 * eligible to update the extractor's latest state, and pipeline linkage fields remain null unless
 * supplied.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Record value equality compares the ItemSamples and Diagnostics lists by reference, so two
/// snapshots with equal but separate lists are unequal.
/// </summary>
public sealed record ExtractorCertificationHealthRecord(
    string Id,
    string Label,
    string Description,
    string WorkflowName,
    string WorkerQueueName,
    string Maturity,
    bool Certifiable,
    bool DescriptorExists,
    bool Orphan,
    string HealthState,
    string LastMode,
    string LastStatus,
    string LastRunId,
    string LastResultKey,
    DateTimeOffset? LastTestedAt,
    DateTimeOffset? LastValidatedAt,
    DateTimeOffset? LastBrokenAt,
    DateTimeOffset? LastInconclusiveAt,
    int? LatestItemCount,
    string LatestActionNeeded,
    string LatestErrorClass,
    string LatestErrorMessage,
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
    string? LastRunStatId = null,
    bool? LastTraversalComplete = null,
    bool? LastRunTruncated = null,
    ExtractorCertificationJsonPayload? DiscoveryStage = null,
    ExtractorCertificationJsonPayload? LinkedStages = null);
