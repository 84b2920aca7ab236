/*
 * Holds the in-memory record of one certification run: the plan, the caller's input, provenance,
 * one status per planned extractor, the material each extractor produced, and the executions in
 * flight. All dictionaries and the cancelled-id set are keyed case-insensitively by extractor id.
 * Readers take Sync before reading them, as CreateStatus does, so a status snapshot never sees a
 * half-updated run. Each ActiveCertificationExecution is created from the run's cancellation
 * token, so stopping the run reaches every execution.
 */
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    /// <summary>
    /// In-memory state of one certification run. Items, Materials, ActiveExecutions, Diagnostics and
    /// State are changed under Sync; every planned extractor starts queued.
    /// </summary>
    private sealed class CertificationRunState
    {
        public CertificationRunState(
            string runId,
            ExtractorCertificationPlanResult plan,
            JsonElement? input,
            JsonElement? inputs,
            ExtractorCertificationProvenance provenance,
            DateTimeOffset? startedAt = null)
        {
            RunId = runId;
            Plan = plan;
            // Clone detaches the stored JSON from the caller's JsonDocument, so the run can still
            // read its input after that document is disposed.
            Input = input?.Clone();
            Inputs = inputs?.Clone();
            Provenance = provenance;
            // A null startedAt means the run starts now, in UTC.
            StartedAt = startedAt ?? DateTimeOffset.UtcNow;
            // Runs once per plan item at construction, so Items has an entry for every planned id
            // before any status is read.
            foreach (var item in plan.Items)
            {
                // Assigning by indexer means that if two plan items have the same id ignoring
                // case, only the last one's status remains. Every item copies the run's provenance
                // fields, so each item reports the same origin as the run.
                Items[item.ExtractorId] = new ExtractorCertificationRunItemStatus(
                    item.ExtractorId, item.Label, item.Mode, item.ExecutionFamily, "queued", "not_observed",
                    "unknown", null, null, 0, null, null, null, null, null, null, [],
                    provenance.SourceKind, provenance.Origin, provenance.PipelineRunId, provenance.PipelineId,
                    provenance.PipelineStageId, provenance.EligibleForExtractorLatest, provenance.LatestRollupReason);
            }
        }

        public string RunId { get; }
        public ExtractorCertificationPlanResult Plan { get; }
        public JsonElement? Input { get; }
        public JsonElement? Inputs { get; }
        public ExtractorCertificationProvenance Provenance { get; }
        public DateTimeOffset StartedAt { get; }
        public DateTimeOffset? FinishedAt { get; set; }
        public string State { get; set; } = "queued";
        public object Sync { get; } = new();
        public CancellationTokenSource Cancellation { get; } = new();
        public Task? BackgroundTask { get; set; }
        /// <summary>
        /// CreateStatus looks up every plan item here by ExtractorId, so each planned id must keep
        /// its entry for as long as the run is read.
        /// </summary>
        public Dictionary<string, ExtractorCertificationRunItemStatus> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CertificationResultMaterial> Materials { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ActiveCertificationExecution> ActiveExecutions { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> CancelledExtractorIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<ExtractorCertificationDiagnostic> Diagnostics { get; } = [];
    }

    /// <summary>
    /// What one extractor's certification produced: its outcome, bounded samples and evidence, and
    /// the full item list (up to MaxItems) that pipelines and enterprise leases read back.
    /// </summary>
    private sealed partial record CertificationResultMaterial(
        string State,
        string Status,
        string HealthState,
        int? ItemCount,
        IReadOnlyList<JsonElement> ItemSamples,
        JsonElement? EvidenceSummary,
        string? ErrorClass,
        string? ErrorMessage,
        IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
        IReadOnlyList<JsonElement>? ExecutionItems = null,
        bool ExecutionItemsTruncated = false,
        JsonElement? InputSummary = null,
        bool? TraversalComplete = null,
        bool? Truncated = null,
        ExtractorCertificationStageStatus? DiscoveryStage = null,
        IReadOnlyList<ExtractorCertificationLinkedStageResult>? LinkedStages = null);

    /// <summary>
    /// One extractor being executed: its own cancellation (linked to the run's) and the script task
    /// and browser tab it currently holds.
    /// </summary>
    private sealed class ActiveCertificationExecution(CancellationToken runToken)
    {
        /// <summary>
        /// Linked to the run's token: cancelling the run cancels this source too, but cancelling
        /// this source alone leaves the run and its other executions going.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(runToken);
        public string? TaskId { get; set; }
        public string? TabId { get; set; }
        public bool BrowserInUse { get; set; }
    }
}
