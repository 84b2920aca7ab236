/*
 * Declares immutable event records for queue clearing and workflow changes; each passes its
 * OccurredAt timestamp up the base-record chain.
 */
using System;

namespace Talletix.Services;

public sealed record QueueClearedEvent(DateTimeOffset OccurredAt, string QueueName)
    : QueueOperationalEvent(OccurredAt, QueueName);

/// <summary>
/// Abstract, so only subtypes are created; it adds the RunId that run-level events share.
/// </summary>
public abstract record WorkflowLedgerOperationalEvent(DateTimeOffset OccurredAt, string WorkflowName, string RunId)
    : OperationalEvent(OccurredAt);

/// <summary>
/// Derives directly from OperationalEvent rather than the ledger base, so it carries a Reason but
/// no RunId.
/// </summary>
public sealed record WorkflowLedgerChangedEvent(DateTimeOffset OccurredAt, string WorkflowName, string Reason)
    : OperationalEvent(OccurredAt);

public sealed record WorkflowRunChangedEvent(DateTimeOffset OccurredAt, string WorkflowName, string RunId, string Status)
    : WorkflowLedgerOperationalEvent(OccurredAt, WorkflowName, RunId);
