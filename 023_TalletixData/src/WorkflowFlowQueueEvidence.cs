/*
 * Immutable per-queue summary with item and problem counts, counts per state, and an optional
 * last-seen time and sample item.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record WorkflowFlowQueueEvidence(
    string QueueName,
    int ItemCount,
    IReadOnlyDictionary<string, int> ItemCountsByState,
    int ProblemCount,
    DateTime? LastSeenAt,
    string? SampleItemId);
