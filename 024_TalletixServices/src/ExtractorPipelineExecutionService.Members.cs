using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    private const int MaxTake = 500;
    private const int MaxHandoffPayloadBytes = 256 * 1024;
    private const int MaxLedgerMetadataStringLength = 512;
    private const string DestinationStore = "store";
    private const string DestinationQueue = "queue";

    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IExtractorCertificationService _certification;
    private readonly IPipelinePreflightService _preflight;
    private readonly IDestinationContractService _destinations;
    private readonly IPipelineValidationGateService _validationGates;
    private readonly IPipelineMapperService _mappers;
    private readonly IQueueWorkerService? _workers;
    private readonly IPipelineExecutionFaultInjector? _faultInjector;

    /// <summary>
    /// What a start needs after its preview: kept with the idempotency reservation, so a retried
    /// start runs the same pipeline, extractor and destination as the first.
    /// </summary>
    private sealed record PipelineStartContext(
        string? PipelineId,
        string ExtractorId,
        string PreviewHash,
        PipelineExecutionDestination Destination,
        PipelineExecutionTarget? Target,
        PipelineExecutionWorkflowRunPreview? WorkflowRun,
        PipelineExecutionBounds? Bounds);

    /// <summary>
    /// A stored start reservation; CertificationRunId is null until the certification run started.
    /// </summary>
    private sealed record PipelineStartReservation(string RunId, string? CertificationRunId, PipelineStartContext Context);

    /// <summary>
    /// The outcome of one mapped item's handoff: each count is 0 or 1, and Summary is the item line
    /// reported with the result.
    /// </summary>
    private sealed record PipelineHandoffItemResult(
        int Enqueued,
        int LedgerLinked,
        int Duplicate,
        int MapperFailed,
        int QueueFailed,
        int LedgerFailed,
        bool RequiresReconciliation,
        PipelineExecutionItemSummary Summary)
    {
        public static PipelineHandoffItemResult CreateEnqueued(string itemKey, string queueName, string? ledgerItemId, bool recovered) =>
            new(1, 1, 0, 0, 0, 0, false, new PipelineExecutionItemSummary(itemKey, queueName, ledgerItemId, recovered ? "recovered" : "enqueued", null));

        public static PipelineHandoffItemResult CreateDuplicate(string itemKey, string queueName, string? ledgerItemId, string? reason) =>
            new(0, 0, 1, 0, 0, 0, false, new PipelineExecutionItemSummary(itemKey, queueName, ledgerItemId, "duplicate", reason));

        /// <summary>
        /// A payload rejected before anything was written is a mapper failure. Otherwise the failed
        /// write is the queue's when the ledger item was written and the queue write was not, and
        /// the ledger's (item or event) in every other case.
        /// </summary>
        public static PipelineHandoffItemResult CreateFailed(
            string itemKey,
            string queueName,
            string? ledgerItemId,
            string? reason,
            bool queueWriteMayHaveOccurred,
            bool queueDurabilityUnknown,
            bool payloadRejectedBeforeDurability,
            bool requiresReconciliation,
            bool ledgerRollbackProven,
            bool ledgerWriteMayHaveOccurred)
        {
            var queueFailed = !payloadRejectedBeforeDurability && ledgerWriteMayHaveOccurred && !queueWriteMayHaveOccurred;
            var ledgerFailed = !payloadRejectedBeforeDurability && !queueFailed;
            // A failure whose outcome is not proven either way is reported for reconciliation.
            var reconcile = requiresReconciliation || queueDurabilityUnknown || !ledgerRollbackProven && ledgerWriteMayHaveOccurred;
            return new(
                queueWriteMayHaveOccurred ? 1 : 0,
                ledgerWriteMayHaveOccurred ? 1 : 0,
                0,
                payloadRejectedBeforeDurability ? 1 : 0,
                queueFailed ? 1 : 0,
                ledgerFailed ? 1 : 0,
                reconcile,
                new PipelineExecutionItemSummary(itemKey, queueName, ledgerItemId, reconcile ? "reconciliation_required" : "failed", reason));
        }
    }

    /// <summary>
    /// Resolves the queue scheduling group of one mapped item from the destination's queueGroup:
    /// a "${path}" template or a field path into the item. Without a queueGroup every item goes to
    /// the "default" group; a queueGroup that does not resolve rejects the item.
    /// </summary>
    private static class DestinationQueueGroupResolver
    {
        public static bool TryResolve(JsonElement item, string? queueGroup, out string group, out string? error)
        {
            var source = TrimToNull(queueGroup);
            var value = source is null ? "default"
                : source.Contains("${", StringComparison.Ordinal) ? RenderItemKeyTemplate(item, source)
                : ReadStringPath(item, NormalizeMappedItemPath(source));
            group = value ?? string.Empty;
            error = value is null ? $"Mapped payload did not resolve queue group '{source}'." : null;
            return value is not null;
        }
    }
}
