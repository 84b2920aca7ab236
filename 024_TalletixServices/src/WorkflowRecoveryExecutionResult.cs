/*
 * Immutable records report the outcome of a workflow recovery action: a success flag, counts by
 * result, identifiers, a preview, per-item results and message lists.
 */
using System.Collections.Generic;

namespace Talletix.Services;

public sealed record WorkflowRecoveryExecutionResult(
  bool Success,
  string ActionId,
  string Kind,
  string Message,
  int RequestedCount,
  int ExecutedCount,
  int SkippedCount,
  int FailedCount,
  int AlreadySatisfiedCount,
  string TaskId,
  string QueueName,
  string RunId,
  string Stage,
  string State,
  WorkflowRecoveryPreview Preview,
  IReadOnlyList<WorkflowRecoveryResultItem> Items,
  IReadOnlyList<string> Warnings,
  IReadOnlyList<string> Errors,
  IReadOnlyList<string> RefreshHints);

/// <summary>
/// An element of Items, linking a ledger item and a queue item with a status.
/// </summary>
public sealed record WorkflowRecoveryResultItem(
  string LedgerItemId,
  string ItemKey,
  string QueueName,
  string Status,
  string Message,
  string SourceEvent,
  string QueueItemId);
