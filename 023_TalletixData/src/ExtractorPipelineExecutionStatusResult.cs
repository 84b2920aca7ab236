/*
 * Holds the status of one extractor pipeline run as an immutable positional record: run, pipeline,
 * extractor and certification identifiers, state and status text, timing, item count, and
 * summaries of evidence, validation, destination write and error, plus result ids and diagnostics.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// The required members come first. Every member after Diagnostics is optional: most default to
/// null, HasMoreItems defaults to false, and Phase defaults to "extracting" unless a caller passes
/// another value.
/// </summary>
public sealed record ExtractorPipelineExecutionStatusResult(
    string RunId,
    string PipelineId,
    string ExtractorId,
    string CertificationRunId,
    string State,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    long DurationMs,
    int? ItemCount,
    PipelineExecutionEvidenceSummary Evidence,
    PipelineExecutionValidationSummary Validation,
    PipelineExecutionDestinationWriteSummary DestinationWrite,
    PipelineExecutionErrorSummary Error,
    IReadOnlyList<string> ResultIds,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    PipelineExecutionCounts? Counts = null,
    IReadOnlyList<PipelineExecutionItemSummary>? Items = null,
    bool HasMoreItems = false,
    string? WorkflowRunId = null,
    string? ResultId = null,
    PipelineExecutionTargetSummary? ExecutionTarget = null,
    string? CertificationResultKey = null,
    ExtractorCertificationProvenance? CertificationProvenance = null,
    PipelineExecutionWorkflowRunPreview? WorkflowRun = null,
    string Phase = "extracting",
    PipelineExecutionHandoffSummary? Handoff = null,
    PipelineWorkflowLifecycleSummary? Lifecycle = null);
