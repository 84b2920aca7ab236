/*
 * Declares immutable positional records for a workflow recovery preview: a summary of counts,
 * targets, warnings and confirmation text, holding a list of per-item records.
 */
using System.Collections.Generic;
namespace Talletix.Services;

public sealed record WorkflowRecoveryPreview(
    string ActionId,
    string Kind,
    string Status,
    bool CanExecute,
    string DisabledReason,
    string PreviewHash,
    int RequestedCount,
    int AffectedCount,
    int SkippedCount,
    int AlreadySatisfiedCount,
    int FailedEligibilityCount,
    string TargetQueue,
    string TargetRunId,
    string TargetStage,
    string TargetState,
    IReadOnlyList<WorkflowRecoveryPreviewItem> Items,
    IReadOnlyList<string> Warnings,
    string ConfirmationText);

/// <summary>
/// One entry of WorkflowRecoveryPreview.Items; all its fields are unvalidated strings.
/// </summary>
public sealed record WorkflowRecoveryPreviewItem(
    string LedgerItemId,
    string ItemKey,
    string QueueName,
    string Status,
    string Message,
    string SourceEvent,
    string QueueItemId);
