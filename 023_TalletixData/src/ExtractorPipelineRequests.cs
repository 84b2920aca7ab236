/*
 * Declares immutable request records for starting an extractor pipeline execution and for listing
 * execution results, with optional members defaulting so callers pass only what they set.
 */
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// The first four positional values are required; every later member defaults to null, and Input
/// and Inputs carry raw JSON elements.
/// </summary>
public sealed record ExtractorPipelineExecutionStartRequest(
    string PipelineId,
    string ExtractorId,
    string PreviewHash,
    bool Confirm,
    string? DestinationKind = null,
    string? DestinationCollection = null,
    string? Mode = null,
    int? TimeoutMs = null,
    int? MaxItems = null,
    int? MaxSamples = null,
    int? MaxSampleBytes = null,
    int? MaxEvidenceBytes = null,
    int? MaxDiagnostics = null,
    int? MaxPages = null,
    int? MaxSections = null,
    bool? RequireTraversalComplete = null,
    JsonElement? Input = null,
    JsonElement? Inputs = null,
    string? WorkflowRunStrategy = null,
    string? WorkflowRunId = null,
    string? IdempotencyKey = null);

/// <summary>
/// Filters default to null; paging defaults to Skip 0, Take 100, so a second page of 100 uses Skip
/// 100.
/// </summary>
public sealed record PipelineExecutionListResultsRequest(
    string? RunId = null,
    string? PipelineId = null,
    string? ExtractorId = null,
    string? Status = null,
    int Skip = 0,
    int Take = 100);
