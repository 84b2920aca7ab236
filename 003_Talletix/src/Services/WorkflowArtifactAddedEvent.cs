/*
 * Immutable record pairing an item with an artifact id and kind; timestamp, workflow and run go to
 * the base.
 */
using System;

namespace Talletix.Services;

public sealed record WorkflowArtifactAddedEvent(
    DateTimeOffset OccurredAt,
    string WorkflowName,
    string RunId,
    string ItemId,
    string ArtifactId,
    string ArtifactKind
) : WorkflowLedgerOperationalEvent(OccurredAt, WorkflowName, RunId);
