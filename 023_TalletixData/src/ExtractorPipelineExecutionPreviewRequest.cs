/*
 * An immutable request record holding two required identifiers plus optional destination, mode,
 * size and time limits, JSON input and workflow-run settings, with each optional value left null
 * when not supplied.
 */
#nullable enable

using System.Text.Json;
using System.Security.Cryptography;
using LiteDB;

namespace Talletix.Data;

/// <summary>
/// The record applies no defaults, range checks or validation, so null limits and inputs reach the
/// consumer unchanged, and, being a record, two requests with equal fields compare equal.
/// </summary>
public sealed record ExtractorPipelineExecutionPreviewRequest(
    string PipelineId,
    string ExtractorId,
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
    string? WorkflowRunId = null);
