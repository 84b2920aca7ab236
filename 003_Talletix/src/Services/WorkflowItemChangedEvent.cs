/*
 * Immutable record holding an item's id, key, stage and state; timestamp, workflow and run go to
 * the base.
 */
using System;

namespace Talletix.Services;

public sealed record WorkflowItemChangedEvent(
    DateTimeOffset OccurredAt,
    string WorkflowName,
    string RunId,
    string ItemId,
    string ItemKey,
    string Stage,
    string State
) : WorkflowLedgerOperationalEvent(OccurredAt, WorkflowName, RunId);
