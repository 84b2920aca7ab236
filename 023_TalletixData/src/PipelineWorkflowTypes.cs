/*
 * Declares immutable records describing a pipeline run's downstream status and a preview of a
 * control action on a run, both with item counts and a lifecycle summary.
 */
using System.Collections.Generic;
using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// FinishedAt and Error are nullable; StartedAt and Lifecycle are required.
/// </summary>
public sealed record PipelineDownstreamStatusResult(
    string ActionId,
    string RunId,
    string Status,
    int RequestedItems,
    int StartedItems,
    int CompletedItems,
    int FailedItems,
    IReadOnlyList<string> TaskIds,
    System.DateTimeOffset StartedAt,
    System.DateTimeOffset? FinishedAt,
    string? Error,
    PipelineWorkflowLifecycleSummary Lifecycle);

/// <summary>
/// ItemIds defaults to null and MaxItems to 100 when omitted.
/// </summary>
public sealed record PipelineExecutionControlPreviewRequest(
    string RunId,
    string Action,
    IReadOnlyList<string>? ItemIds = null,
    int MaxItems = 100);

/// <summary>
/// PreviewHash, Lifecycle and ConfirmationText are nullable, so consumers must handle their
/// absence.
/// </summary>
public sealed record PipelineExecutionControlPreview(
    string RunId,
    string Action,
    string? PreviewHash,
    bool Ready,
    PipelineWorkflowLifecycleSummary? Lifecycle,
    int RequestedItems,
    int EligibleItems,
    IReadOnlyList<string> ExpectedMutations,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    string? ConfirmationText);
