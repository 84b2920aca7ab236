/*
 * Holds the options for starting an extractor certification run as one immutable record, and every
 * parameter has a default, so a caller can supply any subset.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// Confirm defaults to false and every other parameter defaults to null. Input and Inputs hold raw
/// JSON as JsonElement values rather than typed objects.
/// </summary>
public sealed record ExtractorCertificationStartRequest(
    IReadOnlyList<string>? ExtractorIds = null,
    string? Mode = null,
    bool Confirm = false,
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
    JsonElement? Input = null,
    JsonElement? Inputs = null,
    ExtractorCertificationProvenance? Provenance = null,
    string? PlanHash = null);
