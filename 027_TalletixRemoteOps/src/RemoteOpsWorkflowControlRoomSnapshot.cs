/*
 * Immutable records that carry control-room snapshot data: captured result samples, hints aimed at
 * a console, queue, run or operation, failure entries with a count and last-seen time, and
 * dead-lettered queue items.
 */
using System;
using Talletix.RemoteOps;

namespace Talletix.RemoteOps;

/// <summary>
/// As a sealed record, two samples are equal only when every positional value matches, CreatedAt
/// included.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomCapturedResultSample(
    string ResultId,
    DateTime CreatedAt,
    string Status,
    string SourceKind,
    string QueueName,
    string TaskId,
    string Error);

public sealed record RemoteOpsWorkflowControlRoomHint(
    string Severity,
    string Title,
    string Detail,
    string Reason,
    string TargetConsole,
    string TargetQueue,
    string TargetRunId,
    string TargetFilter,
    string TargetStage,
    string TargetOperationId,
    string RelatedScriptPath,
    string SafeActionKind);

/// <summary>
/// The record puts no range on Count and stores it as given.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomFailure(
    int Count,
    DateTime LastSeenAt,
    string QueueName,
    string ScriptPath,
    string Error,
    string TaskId,
    string TaskName);

/// <summary>
/// DeadLetteredAt keeps whatever DateTime kind the caller passes in.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomDeadLetter(
    string QueueName,
    string ItemId,
    string Label,
    string Reason,
    DateTime DeadLetteredAt);
