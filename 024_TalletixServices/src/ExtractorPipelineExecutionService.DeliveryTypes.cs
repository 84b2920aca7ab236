/*
 * Defines private record types that the partial execution service uses to carry delivery state: a
 * queue destination result, a downstream start reservation, a downstream attempt outcome and a
 * handoff journal entry that tracks queue enqueue, ledger link and reconciliation flags.
 */
using Talletix.Data;
using System;
using System.Collections.Generic;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// The last three parameters default to null, so a result that only reports destination,
    /// counts, items and paging can omit them.
    /// </summary>
    private sealed record QueueDestinationExecutionResult(
        PipelineExecutionDestinationWriteSummary Destination,
        PipelineExecutionCounts? Counts,
        IReadOnlyList<PipelineExecutionItemSummary> Items,
        bool HasMoreItems,
        string? WorkflowRunId = null,
        string? FatalError = null,
        string? StatusOverride = null)
    {
        /// <summary>
        /// Created once and returned on every access; it describes an unwritten store destination
        /// in the pipeline-execution-results collection with no counts, no items and no more items.
        /// </summary>
        public static QueueDestinationExecutionResult Empty { get; } = new(
            new PipelineExecutionDestinationWriteSummary(
                Kind: "store",
                Collection: "pipeline-execution-results",
                Key: null,
                Written: false,
                Error: null),
            Counts: null,
            Items: Array.Empty<PipelineExecutionItemSummary>(),
            HasMoreItems: false,
            WorkflowRunId: null,
            FatalError: null,
            StatusOverride: null);
    }

    /// <summary>
    /// Groups action id, run id, requested item count, concurrency and start time into one
    /// immutable value.
    /// </summary>
    private sealed record DownstreamStartReservation(
        string ActionId,
        string RunId,
        int RequestedItems,
        int Concurrency,
        DateTimeOffset StartedAt);
    /// <summary>
    /// Error is a non-nullable string, so a value must be passed even when Completed is true.
    /// </summary>
    private sealed record DownstreamAttemptOutcome(bool Completed, string Error);

    private sealed partial record PipelineHandoffJournal(
        string PipelineRunId,
        string PipelineId,
        string ExtractorId,
        string WorkflowName,
        string WorkflowRunId,
        string QueueName,
        string WorkflowStage,
        string ItemKey,
        string SchedulingGroup,
        string PayloadHash,
        string PayloadJson,
        string? LedgerItemId,
        string Status,
        bool QueueEnqueued,
        bool LedgerLinked,
        bool RequiresReconciliation,
        string? Reason,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);
}
