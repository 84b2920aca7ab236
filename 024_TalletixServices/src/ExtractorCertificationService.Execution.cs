/*
 * Tracks each extractor certification item from running to its final result and persists the run,
 * result, latest and stat documents. In-memory status lives in `state.Items` and `state.Materials`
 * under `state.Sync`, while repository writes are serialized by the shared `_operationsSync` lock.
 * An item normally passes through `SetItemRunning`, then `SetItemResult`, then
 * `WriteResultRecords`; `MarkItemCancelled` does the last two for an item that is not yet
 * terminal. Repository writes are skipped when there is no operations repository or
 * `OwnsCurrentWorkspace` rejects the state, but `PersistWorkItem` is called before that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    /// <summary>
    /// Gives an unfinished item a cancelled result with an inconclusive health state, carrying the
    /// given message as its error text. Items already in a terminal state are left alone, so
    /// calling this again for a finished item changes nothing.
    /// </summary>
    private void MarkItemCancelled(CertificationRunState state, ExtractorCertificationPlanItem item, string message)
    {
        lock (state.Sync)
        {
            // The terminal check only reads under the lock; the lock is released before the result
            // is written.
            if (IsTerminalItemState(state.Items[item.ExtractorId].State)) return;
        }

        // One timestamp serves as both start and finish, so the written `durationMs` is 0.
        var now = DateTimeOffset.UtcNow;
        var material = new CertificationResultMaterial(
            "cancelled",
            "cancelled",
            "inconclusive",
            null,
            Array.Empty<JsonElement>(),
            null,
            "cancelled",
            message,
            Array.Empty<ExtractorCertificationDiagnostic>());

        // The item count is passed as null because a cancelled item produced no counted output.
        SetItemResult(
            state,
            item,
            material.State,
            material.Status,
            material.HealthState,
            null,
            material.ErrorClass,
            material.ErrorMessage,
            material.Diagnostics);
        
        // Why: direct/domain/workflow item abort must leave one immutable result
        // and refresh the row pointer so a later rerun can upsert idempotently.
        WriteResultRecords(state, item, material, now, now);
    }

    /// <summary>
    /// Upserts the run-level document keyed by `RunId`, so each call overwrites the previous
    /// snapshot of the same run; `finishedAt` is whatever the caller passes, null included.
    /// </summary>
    private void WriteRunRecord(CertificationRunState state, DateTimeOffset? finishedAt)
    {
        var repository = _workspaceServices.Operations;
        // Without a repository, or when this state's workspace is not the current one, nothing is
        // written.
        if (repository is null || !OwnsCurrentWorkspace(state)) return;

        var status = CreateStatus(state, 0, 1);
        // Status and health counts come from `CreateStatus`, and the selector values list every
        // plan item's extractor id in plan order.
        var row = new
        {
            schemaVersion = "extractor-certification-run.v1",
            runId = state.RunId,
            planHash = state.Plan.PlanHash,
            mode = state.Plan.Mode,
            sourceKind = state.Provenance.SourceKind,
            origin = state.Provenance.Origin,
            pipelineRunId = state.Provenance.PipelineRunId,
            pipelineId = state.Provenance.PipelineId,
            pipelineStageId = state.Provenance.PipelineStageId,
            eligibleForExtractorLatest = state.Provenance.EligibleForExtractorLatest,
            latestRollupReason = state.Provenance.LatestRollupReason,
            startedAt = state.StartedAt,
            finishedAt,
            selection = new
            {
                selectionKind = state.Plan.Mode,
                selectorValues = state.Plan.Items.Select(item => item.ExtractorId).ToArray(),
                limits = state.Plan.Limits
            },
            inputSummary = CreateRunInputSummary(state),
            countsByStatus = status.CountsByStatus,
            countsByHealthState = status.CountsByHealthState,
            provenance = state.Provenance,
            updatedAt = DateTimeOffset.UtcNow
        };
        lock (_operationsSync)
        {
            // The upsert runs under `_operationsSync`, the same lock that guards every repository
            // write in this file.
            repository.UpsertDocument("extractor-certification-runs", state.RunId, JsonSerializer.Serialize(row, JsonOptions));
        }
    }

    /// <summary>
    /// Stores the final material in memory, then upserts up to three records in this order: the
    /// immutable result, the per-extractor latest document when the run is eligible, and a run stat
    /// row. Each write takes `_operationsSync` separately, so the three are not written as one
    /// unit.
    /// </summary>
    private void WriteResultRecords(
        CertificationRunState state,
        ExtractorCertificationPlanItem item,
        CertificationResultMaterial material,
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt)
    {
        var input = ResolveInputForExtractor(state, item);
        var inputSummary = CreateInputSummary(state, item);
        // The material is rebuilt with the input summary attached before it is stored, so readers
        // of `state.Materials` see the summary too.
        material = material with { InputSummary = inputSummary };
        lock (state.Sync) state.Materials[item.ExtractorId] = material;

        // Why: live rows observe immutable result/work-item documents, so
        // terminal persistence must precede the CAS that changes its pointer.
        PersistWorkItem(state, item);
        var repository = _workspaceServices.Operations;
        if (repository is null || !OwnsCurrentWorkspace(state)) return;

        // The result id combines run and extractor, so a rerun of the same extractor in the same
        // run overwrites its earlier result.
        var resultId = $"{state.RunId}:{item.ExtractorId}";
        // Negative spans are clamped to 0; for example, a finish 1.5 seconds after the start gives
        // 1500, and equal times give 0.
        var duration = Math.Max(0L, (long)(finishedAt - startedAt).TotalMilliseconds);
        var itemCount = material.ItemCount;
        var diagnostics = material.Diagnostics.Select(issue =>
            new { severity = issue.Severity.ToString().ToLowerInvariant(), message = issue.Message, field = issue.Field }).ToArray();
        // Each of these timestamps is set to `finishedAt` only when its condition matches and is
        // null otherwise; the status-based fields and the health-based field are checked
        // independently.
        var lastSuccessfulAt = HealthyStatuses.Contains(material.Status) ? finishedAt : (DateTimeOffset?)null;
        var lastFailedAt = BrokenStatuses.Contains(material.Status) ? finishedAt : (DateTimeOffset?)null;
        var lastInconclusiveAt = material.HealthState == "inconclusive" ? finishedAt : (DateTimeOffset?)null;
        // The source URL is read by `ReadStringAny` from the evidence and input summaries, trying
        // the four key names given.
        var sourceUrl = ReadStringAny(material.EvidenceSummary, inputSummary, "sourceUrl", "url", "finalUrl", "pageUrl");
        var provenance = state.Provenance;
        var statSummaryJson = CreateStatSummaryJson(material, provenance);
        var statSourceKind = CreateCertificationStatSourceKind(provenance);
        var eligibleForExtractorLatest = provenance.EligibleForExtractorLatest;
        // Error messages are cut to 2000 characters in every record, and `countsTowardLatest`
        // repeats the provenance eligibility flag.
        var result = new
        {
            schemaVersion = "extractor-certification-result.v1",
            runId = state.RunId,
            extractorId = item.ExtractorId,
            mode = item.Mode,
            sourceKind = provenance.SourceKind,
            origin = provenance.Origin,
            pipelineRunId = provenance.PipelineRunId,
            pipelineId = provenance.PipelineId,
            pipelineStageId = provenance.PipelineStageId,
            eligibleForExtractorLatest = provenance.EligibleForExtractorLatest,
            latestRollupReason = provenance.LatestRollupReason,
            status = material.Status,
            healthState = material.HealthState,
            startedAt,
            finishedAt,
            durationMs = duration,
            lastVerifiedAt = finishedAt,
            lastSuccessfulAt,
            lastFailedAt,
            lastInconclusiveAt,
            inputSummary,
            itemCount = material.ItemCount,
            actionNeeded = CreateActionNeeded(material),
            errorClass = material.ErrorClass,
            errorMessage = TruncateOrNull(material.ErrorMessage, 2000),
            itemSamples = material.ItemSamples,
            evidenceSummary = material.EvidenceSummary,
            discoveryStage = material.DiscoveryStage,
            linkedStages = material.LinkedStages,
            diagnostics,
            work = new
            {
                item.Label,
                item.WorkflowName,
                item.WorkerQueueName,
                item.Maturity,
                item.Certifiable,
                item.TargetDomains,
                item.SideEffects
            },
            artifacts = new { item.RequiredCapabilities, item.RequiredPolicyCategories },
            provenance,
            countsTowardLatest = eligibleForExtractorLatest,
            emittedAt = DateTimeOffset.UtcNow
        };
        lock (_operationsSync)
        {
            repository.UpsertDocument("extractor-certification-results", resultId, JsonSerializer.Serialize(result, JsonOptions));
        }

        // Only eligible runs update the latest document, whose key depends on the extractor alone,
        // so the most recent eligible write wins.
        if (eligibleForExtractorLatest)
        {
            var latest = new
            {
                schemaVersion = "extractor-certification-latest.v1",
                extractorId = item.ExtractorId,
                runId = state.RunId,
                mode = item.Mode,
                sourceKind = provenance.SourceKind,
                origin = provenance.Origin,
                pipelineRunId = provenance.PipelineRunId,
                pipelineId = provenance.PipelineId,
                pipelineStageId = provenance.PipelineStageId,
                eligibleForExtractorLatest = provenance.EligibleForExtractorLatest,
                latestRollupReason = provenance.LatestRollupReason,
                status = material.Status,
                healthState = material.HealthState,
                lastVerifiedAt = finishedAt,
                lastSuccessfulAt,
                lastFailedAt,
                lastInconclusiveAt,
                itemCount = material.ItemCount,
                actionNeeded = CreateActionNeeded(material),
                errorClass = material.ErrorClass,
                errorMessage = TruncateOrNull(material.ErrorMessage, 2000),
                inputSummary,
                itemSamples = material.ItemSamples,
                evidenceSummary = material.EvidenceSummary,
                discoveryStage = material.DiscoveryStage,
                linkedStages = material.LinkedStages,
                provenance,
                updatedAt = DateTimeOffset.UtcNow
            };
            lock (_operationsSync)
            {
                repository.UpsertDocument(
                    "extractor-certification-latest",
                    $"latest:{item.ExtractorId}",
                    JsonSerializer.Serialize(latest, JsonOptions));
            }
        }

        lock (_operationsSync)
        {
            // `ValidCount` equals the item count only for healthy statuses and is null otherwise;
            // the stat id comes from `CreateCertificationStatId`.
            repository.UpsertExtractorRunStat(new ExtractorRunStatUpsert
            {
                StatId = CreateCertificationStatId(state, item),
                SourceKind = statSourceKind,
                RunId = state.RunId,
                ResultId = resultId,
                PipelineId = provenance.PipelineId,
                ExtractorId = item.ExtractorId,
                Mode = item.Mode,
                Status = material.Status,
                HealthState = material.HealthState,
                ItemCount = itemCount,
                ValidCount = HealthyStatuses.Contains(material.Status) ? itemCount : null,
                InputSignature = CreateInputSignature(item.ExtractorId, input),
                SourceUrl = sourceUrl,
                TraversalComplete = material.TraversalComplete,
                Truncated = material.Truncated,
                SummaryJson = statSummaryJson,
                StartedAt = startedAt,
                FinishedAt = finishedAt,
                ObservedAt = finishedAt,
                DurationMs = duration,
                WorkflowName = item.WorkflowName,
                WorkerQueueName = item.WorkerQueueName,
                ErrorClass = material.ErrorClass,
                ErrorMessage = TruncateOrNull(material.ErrorMessage, 2000)
            });
        }
    }

    /// <summary>
    /// Replaces the item's status with a fresh running entry and then persists the work item. The
    /// attempt number is one more than the previous entry's, or 1 when none exists; task id, tab
    /// id, result fields and diagnostics are reset.
    /// </summary>
    private void SetItemRunning(
        CertificationRunState state,
        ExtractorCertificationPlanItem item,
        DateTimeOffset startedAt)
    {
        lock (state.Sync)
        {
            // `current` stays null for an item with no status yet, which makes the attempt number
            // `0 + 1`.
            state.Items.TryGetValue(item.ExtractorId, out var current);
            // Why: row materialization reads this summary off-lock. Secret-bearing
            // input is replaced by a redacted derivative before persistence.
            state.Items[item.ExtractorId] = new ExtractorCertificationRunItemStatus(
                item.ExtractorId,
                item.Label,
                item.Mode,
                item.ExecutionFamily,
                "running",
                null,
                null,
                null,
                null,
                (current?.Attempt ?? 0) + 1,
                startedAt,
                null,
                null,
                CreateInputSummary(state, item),
                null,
                null,
                Array.Empty<ExtractorCertificationDiagnostic>(),
                state.Provenance.SourceKind,
                state.Provenance.Origin,
                state.Provenance.PipelineRunId,
                state.Provenance.PipelineId,
                state.Provenance.PipelineStageId,
                state.Provenance.EligibleForExtractorLatest,
                state.Provenance.LatestRollupReason,
                null,
                null);
        }
        
        // The work item is persisted after the lock is released, so the state lock is not held
        // during that call.
        PersistWorkItem(state, item);
    }

    /// <summary>
    /// Writes the item's final status entry in memory only; nothing is persisted here, and callers
    /// such as `MarkItemCancelled` follow up with `WriteResultRecords`.
    /// </summary>
    private void SetItemResult(
        CertificationRunState state,
        ExtractorCertificationPlanItem item,
        string itemState,
        string status,
        string healthState,
        int? itemCount,
        string? errorClass,
        string? errorMessage,
        IReadOnlyList<ExtractorCertificationDiagnostic> diagnostics,
        ExtractorCertificationStageStatus? discoveryStage = null,
        IReadOnlyList<ExtractorCertificationLinkedStageResult>? linkedStages = null)
    {
        lock (state.Sync)
        {
            // Task id, tab id, attempt and start time are carried over from the running entry; if
            // there is none, the attempt is 0 and the start time is null.
            state.Items.TryGetValue(item.ExtractorId, out var current);
            // Diagnostics are capped at 100 for blocked items, and otherwise at the plan item's
            // own diagnostic count plus 100; for example, a plan item with 3 diagnostics keeps at
            // most 103.
            state.Items[item.ExtractorId] = new ExtractorCertificationRunItemStatus(
                item.ExtractorId,
                item.Label,
                item.Mode,
                item.ExecutionFamily,
                itemState,
                status,
                healthState,
                current?.TaskId,
                current?.TabId,
                current?.Attempt ?? 0,
                current?.StartedAt,
                DateTimeOffset.UtcNow,
                itemCount,
                CreateInputSummary(state, item),
                errorClass,
                TruncateOrNull(errorMessage, 2000),
                diagnostics.Take(itemState == "blocked" ? 100 : item.Diagnostics.Count + 100).ToArray(),
                state.Provenance.SourceKind,
                state.Provenance.Origin,
                state.Provenance.PipelineRunId,
                state.Provenance.PipelineId,
                state.Provenance.PipelineStageId,
                state.Provenance.EligibleForExtractorLatest,
                state.Provenance.LatestRollupReason,
                discoveryStage,
                linkedStages);
        }
    }
}
