/*
 * Immutable summary of one workflow run, holding its total item count, counts per state, and
 * per-queue evidence records.
 */
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record WorkflowFlowLedgerEvidence(
    string WorkflowName,
    string? RunId,
    int TotalItems,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    IReadOnlyDictionary<string, WorkflowFlowQueueEvidence> Queues);
