/*
 * Immutable record summarizing one extractor's health; the three timestamps and the latest item
 * count may be null, while the diagnostic count is always set.
 */
using System;

namespace Talletix.Data;

public sealed record PipelineExecutionPlanExtractorHealth(
    string ExtractorId,
    string HealthState,
    string LastStatus,
    DateTimeOffset? LastTestedAt,
    DateTimeOffset? LastValidatedAt,
    DateTimeOffset? LastBrokenAt,
    int? LatestItemCount,
    string LatestActionNeeded,
    string LatestErrorClass,
    int DiagnosticCount);
