/*
 * Defines a positional record that gathers one workflow's control-room view into a single value:
 * named sections, three read-only lists, a Degraded flag and error messages.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>
/// Nothing here checks its arguments, so non-nullable sections or lists can still arrive null at
/// runtime unless callers prevent it.
/// </summary>
public sealed record RemoteOpsWorkflowControlRoomSnapshot(
    string WorkflowName,
    string Status,
    RemoteOpsWorkflowControlRoomSummary Summary,
    RemoteOpsWorkflowControlRoomOperation Operation,
    RemoteOpsWorkflowControlRoomRun Run,
    RemoteOpsWorkflowControlRoomQueues Queues,
    RemoteOpsWorkflowControlRoomWorkers Workers,
    RemoteOpsWorkflowControlRoomLedger Ledger,
    RemoteOpsWorkflowOutcomeProjection Outcomes,
    RemoteOpsWorkflowControlRoomCapturedResults CapturedResults,
    IReadOnlyList<RemoteOpsWorkflowControlRoomHint> Hints,
    IReadOnlyList<RemoteOpsWorkflowControlRoomFailure> Failures,
    IReadOnlyList<RemoteOpsWorkflowControlRoomDeadLetter> DeadLetters,
    bool Degraded,
    IReadOnlyList<string> Errors);
