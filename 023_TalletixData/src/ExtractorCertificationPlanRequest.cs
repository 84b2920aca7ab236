/*
 * Holds an optional request for an extractor certification plan, where every member defaults to
 * null so callers set only the limits or inputs they want.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Record equality compares ExtractorIds by list reference, not by its contents, so two requests
/// with equal ids in separate lists are unequal.
/// </summary>
public sealed record ExtractorCertificationPlanRequest(
    IReadOnlyList<string>? ExtractorIds = null,
    string? Mode = null,
    int? MaxExtractors = null,
    int? TimeoutMs = null,
    int? MaxItems = null,
    int? MaxSamples = null,
    int? MaxSampleBytes = null,
    int? MaxEvidenceBytes = null,
    int? MaxDiagnostics = null,
    int? MaxApiConcurrency = null,
    int? MaxBrowserConcurrency = null,
    int? MaxPages = null,
    int? MaxSections = null,
    bool? RequireTraversalComplete = null,
    System.Text.Json.JsonElement? Input = null,
    System.Text.Json.JsonElement? Inputs = null);
