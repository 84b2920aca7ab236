/*
 * Immutable records summarising one pipeline execution result, nesting evidence, validation,
 * destination-write and error summaries alongside optional detail.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// The parameters after Diagnostics have defaults, so callers can leave off any trailing run of
/// them. Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record PipelineExecutionResultSummary(
	string ResultId,
	string RunId,
	string PipelineId,
	string ExtractorId,
	string Status,
	string CertificationStatus,
	string HealthState,
	int? ItemCount,
	DateTimeOffset CreatedAt,
	DateTimeOffset? FinishedAt,
	PipelineExecutionEvidenceSummary Evidence,
	PipelineExecutionValidationSummary Validation,
	PipelineExecutionDestinationWriteSummary DestinationWrite,
	PipelineExecutionErrorSummary Error,
	IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
	PipelineExecutionCounts? Counts = null,
	IReadOnlyList<PipelineExecutionItemSummary>? Items = null,
	bool HasMoreItems = false,
	string? WorkflowRunId = null,
	string? CertificationRunId = null,
	string? CertificationResultKey = null,
	ExtractorCertificationProvenance? CertificationProvenance = null,
	PipelineExecutionWorkflowRunPreview? WorkflowRun = null,
	PipelineExecutionHandoffSummary? Handoff = null,
	PipelineWorkflowLifecycleSummary? Lifecycle = null);

/// <summary>
/// InputSummary defaults to null, so callers can stop after EvidenceSummary.
/// </summary>
public sealed record PipelineExecutionEvidenceSummary(
	bool HasEvidence,
	bool EmptyResultHasEvidence,
	int SampleCount,
	bool SamplesTruncated,
	JsonElement? EvidenceSummary,
	JsonElement? InputSummary = null);
