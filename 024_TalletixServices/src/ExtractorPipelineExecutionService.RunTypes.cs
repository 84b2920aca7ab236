/*
 * Private nested records carry state through the execution service: a resolved pipeline target
 * with its destination, queue, workflow and dedupe settings, a tally from handoff reconciliation,
 * and a live run tying run and certification identity to that target. The live run also guards its
 * own completion.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Destinations;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    private sealed record PipelineExecutionTarget(
        string PipelineId,
        string ExtractorId,
        string DestinationStageId,
        DestinationContractSummary Destination,
        string ValidationGateId,
        string MapperId,
        string QueueName,
        string WorkflowName,
        string WorkflowStage,
        bool RequiresWorkflowEnvelope,
        string DedupeStrategy,
        string ItemKey,
        string ItemKeyTemplate,
        IReadOnlyList<string> RequiredCapabilities,
        IReadOnlyList<string> RequiredPolicyCategories);

    private sealed record HandoffReconciliationResult(
        int Changed,
        int Unchanged,
        int Failed,
        int Unresolved,
        IReadOnlyList<string> Errors);

    private sealed record LiveRun(
        string RunId,
        string CertificationRunId,
        ExtractorCertificationProvenance CertificationProvenance,
        string PipelineId,
        string ExtractorId,
        string PreviewHash,
        PipelineExecutionDestination Destination,
        PipelineExecutionTarget Target,
        DateTimeOffset StartedAt,
        PipelineExecutionWorkflowRunPreview WorkflowRun)
    {
        /// <summary>
        /// Zero while the run is open and one once it is finalized; it is changed only through
        /// Interlocked.
        /// </summary>
        private int _finalized;

        /// <summary>
        /// Atomically swaps in one and reports whether the old value was zero, so the first caller
        /// gets true and every later or concurrent caller gets false.
        /// </summary>
        public bool TryFinalize() =>
            Interlocked.Exchange(ref _finalized, 1) == 0;
    }
}
