/*
 * Immutable record pairing an item with an event id and type; timestamp, workflow and run go to
 * the base.
 */
using System;

namespace Talletix.Services;

public sealed record WorkflowEventAddedEvent(
    DateTimeOffset OccurredAt,
    string WorkflowName,
    string RunId,
    string ItemId,
    string EventId,
    string EventType
) : WorkflowLedgerOperationalEvent(OccurredAt, WorkflowName, RunId);
