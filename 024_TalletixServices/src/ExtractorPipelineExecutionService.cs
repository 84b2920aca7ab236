/*
 * Previews, starts and tracks bounded extractor pipeline runs, and reads back their durable
 * records. Preview collects blockers and warnings from the workspace, the pipeline target, the
 * destination, the workflow run and the certification plan, then stamps the result with a hash.
 * Start runs under a lock, so the idempotency lookup, the re-run preview and the hash check, the
 * reservation and the certification start never interleave. `_liveRuns` holds runs still being
 * tracked. MonitorCertificationRunAsync and GetStatus poll certification status, and
 * FinalizeLiveRun writes the final result and run records once, then drops the live entry.
 * GetStatus, ListResults and GetResult fall back to the operations collections
 * "pipeline-execution-runs" and "pipeline-execution-results", applying the workflow lifecycle on
 * each read.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// Live runs keyed by pipeline run id with ordinal comparison, so ids that differ only in case
    /// are separate entries; FinalizeLiveRun removes an entry after its terminal records are
    /// written.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveRun> _liveRuns = new(StringComparer.Ordinal)
    ;
    /// <summary>
    /// Guards the whole of Start, so two callers with the same idempotency key cannot both find no
    /// reservation and both create one.
    /// </summary>
    private readonly object _startSync = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeDownstreamActions = new(StringComparer.Ordinal)
    ;

    /// <summary>
    /// Stores its collaborators and does nothing else; the queue worker service and fault injector
    /// are optional and stay null when not supplied.
    /// </summary>
    public ExtractorPipelineExecutionService(
        WorkspaceServiceManager workspaceServices,
        IExtractorCertificationService certification,
        IPipelinePreflightService preflight,
        IDestinationContractService destinations,
        IPipelineValidationGateService validationGates,
        IPipelineMapperService mappers,
        IQueueWorkerService? workers = null,
        IPipelineExecutionFaultInjector? faultInjector = null)
    {
        _workspaceServices = workspaceServices;
        _certification = certification;
        _preflight = preflight;
        _destinations = destinations;
        _validationGates = validationGates;
        _mappers = mappers;
        _workers = workers;
        _faultInjector = faultInjector;
    }

    public ExtractorPipelineExecutionPreview Preview(ExtractorPipelineExecutionPreviewRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        var workspace = _workspaceServices.CurrentWorkspace;
        var blockers = new List<string>();
        var warnings = new List<string>();
        // The pipeline id and extractor id are normalised here, and everything below tests them
        // only against null.
        var pipelineId = TrimToNull(request.PipelineId);
        var extractorId = TrimToNull(request.ExtractorId);
        PipelineExecutionTarget? pipelineTarget = null;
        if (workspace is null)
        {
            blockers.Add("Workspace is not open.");
        }

        // A resolved pipeline target supplies the extractor id and overrides the requested one; if
        // resolution yields no target, the requested extractor id is kept.
        if (pipelineId is not null)
        {
            pipelineTarget = ResolvePipelineTarget(pipelineId, extractorId, blockers, warnings);
            extractorId = pipelineTarget?.ExtractorId ?? extractorId;
        }

        if (extractorId is null)
        {
            blockers.Add("Extractor id is required for this minimal execution slice.");
        }

        var opsAvailable = _workspaceServices.Operations is not null;
        if (!opsAvailable)
        {
            blockers.Add("Workspace operations repository is not open.");
        }

        var queueAvailable = _workspaceServices.Queue is not null;
        var workflowAvailable = _workspaceServices.WorkflowLedger is not null;
        // Queue and workflow-ledger availability are passed in, so the destination and
        // workflow-run checks can add their own blockers to the shared lists.
        var destination = ResolveDestination(request, pipelineTarget, queueAvailable, workflowAvailable, blockers, warnings);
        var workflowRun = ResolveWorkflowRunPreview(request, destination, _workspaceServices.WorkflowLedger, blockers);
        var bounds = CreateBounds(request);

        ExtractorCertificationPlanItem? certificationItem = null;
        ExtractorCertificationDiagnostic[] planDiagnostics = Array.Empty<ExtractorCertificationDiagnostic>();
        // The certification plan is only consulted when both an extractor id and a workspace
        // exist. An InvalidOperationException becomes a blocker message, while any other exception
        // propagates out of Preview.
        if (extractorId is not null && workspace is not null)
        {
            try
            {
                var plan = _certification.Plan(CreateCertificationPlanRequest(request, extractorId));
                // Ids match case-insensitively and the first matching plan item wins.
                certificationItem = plan.Items.FirstOrDefault(planItem => string.Equals(planItem.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase));
                planDiagnostics = plan.Diagnostics.ToArray();
                if (certificationItem is null)
                {
                    blockers.Add("Extractor '" + extractorId + "' was not found.");
                }
                else
                {
                    // Only Blocker and Warning diagnostics of the item are copied; Info
                    // diagnostics of the item appear in neither list.
                    blockers.AddRange(certificationItem.Diagnostics.Where(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Blocker).Select(issue => issue.Message));
                    warnings.AddRange(certificationItem.Diagnostics.Where(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Warning).Select(issue => issue.Message));
                    if (!certificationItem.Runnable)
                    {
                        blockers.Add("Extractor '" + extractorId + "' is not runnable by the bounded execution runner.");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                blockers.Add(ex.Message);
            }
        }

        // Blank messages are dropped and duplicates are merged ignoring case, so "Workspace is not
        // open." added twice is reported once.
        var issueBlockers = blockers.Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var issueWarnings = warnings.Where(message => !string.IsNullOrWhiteSpace(message)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var issueReady = issueBlockers.Length == 0;
        var destinationReady = destination.Supported;
        // Every condition must hold: no blockers, a supported destination, an open operations
        // repository and a runnable item. A missing item counts as not runnable. A queue
        // destination also needs a compatible workflow run, and a null workflow run counts as
        // incompatible.
        var writeReady = issueReady && destinationReady && opsAvailable && certificationItem?.Runnable == true && (!IsQueueDestination(destination) || (workflowRun?.Compatible ?? false));
        var requiredCapabilities = Merge(certificationItem?.RequiredCapabilities ?? Array.Empty<string>(), pipelineTarget?.RequiredCapabilities ?? Array.Empty<string>());
        // Queue destinations add the queue and workflow-ledger capabilities on top of the three
        // base ones; the policy categories below follow the same split.
        var storageCapabilities = IsQueueDestination(destination) ? new[] { "workspace-runtime", "scripting", "operations", DestinationQueue, "workflow-ledger" } : new[] { "workspace-runtime", "scripting", "operations" };
        var mergedCapabilities = Merge(requiredCapabilities, storageCapabilities);
        var requiredPolicyCategories = Merge(certificationItem?.RequiredPolicyCategories ?? Array.Empty<string>(), pipelineTarget?.RequiredPolicyCategories ?? Array.Empty<string>());
        var storagePolicyCategories = IsQueueDestination(destination) ? new[] { "pipeline.execution", "operations.write", "queue.write", "workflow-ledger.write" } : new[] { "pipeline.execution", "operations.write" };
        var mergedPolicyCategories = Merge(requiredPolicyCategories, storagePolicyCategories);
        // Lists the store writes a start would perform. The three operations upserts are always
        // present; queue destinations add an enqueue and a ledger upsert, plus a ledger run start
        // only when a new workflow run would be created.
        var mutations = new List<string>
        {
            "operations.upsert:pipeline-execution-runs",
            "operations.upsert:pipeline-execution-results",
            "operations.upsert:pipeline-execution-latest",
        };
        if (IsQueueDestination(destination))
        {
            if (workflowRun?.CreatesNew == true)
            {
                mutations.Add("workflow-ledger.run.start:" + destination.WorkflowName);
            }

            mutations.Add("queue.enqueue:" + destination.QueueName);
            mutations.Add("workflow-ledger.upsert:" + destination.WorkflowName);
        }
        // PreviewHash is filled with string.Empty here and replaced on the last line. The
        // diagnostics summary adds plan-level counts to the deduplicated issue counts, so 2 issue
        // blockers plus 1 plan Blocker diagnostic gives 3. Info comes only from the plan. The
        // queue preview defaults to requiring a workflow envelope when there is no pipeline
        // target, and reports the stage source as "unavailable" when the stage is blank.
        var data = new ExtractorPipelineExecutionPreview(
            workspace?.Name,
            workspace?.RootPath,
            workspace is not null,
            opsAvailable,
            now,
            string.Empty,
            pipelineId,
            extractorId ?? string.Empty,
            writeReady,
            writeReady ? "ready" : "blocked",
            destination,
            CreateTargetSummary(pipelineTarget, destination),
            new PipelineExecutionStoreCollectionSet("pipeline-execution-runs", "pipeline-execution-results", "pipeline-execution-latest", destination.Collection),
            mutations,
            mergedCapabilities,
            mergedPolicyCategories,
            issueBlockers,
            issueWarnings,
            writeReady ? CreateConfirmationText(extractorId, destination, workflowRun) : null,
            certificationItem,
            new PipelineDiagnosticsSummary(issueBlockers.Length + planDiagnostics.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Blocker), issueWarnings.Length + planDiagnostics.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Warning), planDiagnostics.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Info), issueBlockers.Length > 0),
            IsQueueDestination(destination) ? new PipelineExecutionQueuePreview(destination.DestinationId, destination.QueueName, destination.WorkflowName, queueAvailable, workflowAvailable, pipelineTarget?.RequiresWorkflowEnvelope ?? true, pipelineTarget?.DedupeStrategy ?? "destination.dedupeKey|mapped.url|mapped.id", "pipeline:{pipelineRunId}:{queueName}:{itemKey}", pipelineTarget?.WorkflowStage, string.IsNullOrWhiteSpace(pipelineTarget?.WorkflowStage) ? "unavailable" : "destination.mutation.workflowStage", pipelineTarget?.ItemKey, pipelineTarget?.ItemKeyTemplate) : null,
            bounds,
            workflowRun);
        // The hash covers the preview data and the request; Start rebuilds the preview from its
        // own request and compares hashes ordinally.
        return data with { PreviewHash = ComputePreviewHash(data, request) };
    }

    public ExtractorPipelineExecutionStartResult Start(ExtractorPipelineExecutionStartRequest request)
    {
        // The key is normalised outside the lock, but everything after it, including Preview and
        // the certification start, runs while the lock is held.
        var idempotencyKey = NormalizeIdempotencyKey(request.IdempotencyKey);
        lock (_startSync)
        {
            return StartIdempotent(request, idempotencyKey);
        }
    }

    private ExtractorPipelineExecutionStartResult StartIdempotent(ExtractorPipelineExecutionStartRequest request, string idempotencyKey)
    {
        // Checks run in order: confirm first, then presence of a preview hash, before any store is
        // read.
        if (!request.Confirm)
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.Validation, "Pipeline execution start requires confirm=true.", new { confirm = false });
        }

        if (string.IsNullOrWhiteSpace(request.PreviewHash))
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.Validation, "Pipeline execution start requires a previewHash from workspace.pipelines.execution.preview.", new { previewHash = request.PreviewHash });
        }

        // The binding hash ties the request to the idempotency key. When a reservation already
        // exists for the key, its run id and stored context are reused instead of creating new
        // ones.
        var bindingHash = ComputeStartBindingHash(request);
        var recordKey = CreateIdempotencyRecordKey(idempotencyKey);
        var reservation = ResolveExistingStartReservation(recordKey, bindingHash);
        var reserveNew = reservation is null;
        // A new run id is "pipe-" followed by the first 16 of the 32 hex digits of a GUID in "N"
        // format, giving 21 characters.
        var runId = reservation?.RunId ?? "pipe-" + Guid.NewGuid().ToString("N")[..16];
        PipelineStartContext context;
        if (reserveNew)
        {
            // The preview request is rebuilt positionally from the start request, so the argument
            // order must follow the preview request's constructor or the recomputed hash will not
            // match.
            var previewRequest = new ExtractorPipelineExecutionPreviewRequest(
                request.PipelineId,
                request.ExtractorId,
                request.DestinationKind,
                request.DestinationCollection,
                request.Mode,
                request.TimeoutMs,
                request.MaxItems,
                request.MaxSamples,
                request.MaxSampleBytes,
                request.MaxEvidenceBytes,
                request.MaxDiagnostics,
                request.MaxPages,
                request.MaxSections,
                request.RequireTraversalComplete,
                request.Input,
                request.Inputs,
                request.WorkflowRunStrategy,
                request.WorkflowRunId);
            var preview = Preview(previewRequest);
            // Any change in workspace state, certification plan or request fields since the
            // caller's preview produces a different hash and a PreviewStale error.
            if (!string.Equals(preview.PreviewHash, request.PreviewHash, StringComparison.Ordinal))
            {
                throw new PipelineExecutionException(PipelineExecutionErrorKind.PreviewStale, "Pipeline execution previewHash is stale.", new { currentPreviewHash = preview.PreviewHash, suppliedPreviewHash = request.PreviewHash });
            }

            if (!preview.ExecutionReady)
            {
                throw new PipelineExecutionException(PipelineExecutionErrorKind.Validation, "Pipeline execution preview is blocked.", new { blockers = preview.Blockers });
            }

            var target = ResolveStartTarget(preview, request);
            context = new PipelineStartContext(preview.PipelineId, preview.ExtractorId, preview.PreviewHash, preview.Destination, target, preview.WorkflowRun, preview.Bounds);
            // The reservation is recorded before the certification run starts, so it already
            // exists if _certification.Start later throws.
            ReservePipelineStart(recordKey, idempotencyKey, bindingHash, runId, preview, target, request);
        }
        else
        {
            // A reused reservation skips Preview entirely, so its stored context is used without
            // re-checking staleness or readiness.
            context = reservation!.Context;
        }

        // If the reservation already carries a certification run id, no new certification run is
        // started, and the attach call receives false for both flags and no status.
        var priorCertificationRunId = reservation?.CertificationRunId;
        if (priorCertificationRunId is not null)
        {
            return AttachExistingStart(recordKey, bindingHash, idempotencyKey, runId, priorCertificationRunId, context, request, false, false, null);
        }

        var provenance = ExtractorCertificationProvenance.PipelineExecution(runId, context.PipelineId, context.Target?.DestinationStageId);
        // Requests certification of exactly one extractor, with provenance linking it to this
        // pipeline run id and the target's destination stage id; the remaining bounds are passed
        // straight through from the start request.
        var certificationRequest = new ExtractorCertificationStartRequest(
            new[] { context.ExtractorId },
            request.Mode,
            true,
            1,
            request.TimeoutMs,
            request.MaxItems,
            request.MaxSamples,
            request.MaxSampleBytes,
            request.MaxEvidenceBytes,
            request.MaxDiagnostics,
            1,
            1,
            request.MaxPages,
            request.MaxSections,
            request.RequireTraversalComplete,
            request.Input,
            request.Inputs,
            provenance,
            null);
        var certification = _certification.Start(certificationRequest);
        // reserveNew and true mark this as a fresh certification start, together with the status
        // just returned.
        return AttachExistingStart(recordKey, bindingHash, idempotencyKey, runId, certification.RunId, context, request, reserveNew, true, certification.Status);
    }

    public ExtractorPipelineExecutionStatusResult GetStatus(string runId)
    {
        // A live run polls certification once. If the state is terminal, GetStatus finalizes the
        // run here as well, and TryFinalize keeps this from duplicating the monitor's writes. If
        // no durable document can be read afterwards, the status is built from the live data.
        if (_liveRuns.TryGetValue(runId, out var live))
        {
            var status = _certification.GetStatus(live.CertificationRunId, 0, 100);
            if (IsTerminal(status.State))
            {
                FinalizeLiveRun(live, status);
                var durable = _workspaceServices.Operations?.GetDocument("pipeline-execution-runs", runId);
                if (durable is not null)
                {
                    var parsed = ApplyWorkflowLifecycle(ParseStatusDocument(durable), allowTerminalMutation: true);
                    PersistLifecycleSnapshot(parsed);
                    return parsed;
                }
            }

            return CreateStatus(live, status, status.FinishedAt);
        }

        // Runs that are no longer live are read from the operations store; a missing document or a
        // closed repository both surface as NotFound.
        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-runs", runId);
        if (document is null)
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.NotFound, "Pipeline execution run '" + runId + "' was not found.", new { runId });
        }

        // Each read applies the lifecycle with terminal mutation allowed and persists the
        // snapshot, so GetStatus can write to the store.
        var result = ApplyWorkflowLifecycle(ParseStatusDocument(document), allowTerminalMutation: true);
        PersistLifecycleSnapshot(result);
        return result;
    }

    public PipelineExecutionResultsPage ListResults(PipelineExecutionListResultsRequest request)
    {
        var operations = _workspaceServices.Operations;
        // Without an operations repository an empty page is returned with its availability flag
        // false, and the request's skip and take are echoed unchanged.
        if (operations is null)
        {
            return new PipelineExecutionResultsPage(_workspaceServices.CurrentWorkspace?.Name, _workspaceServices.CurrentWorkspace?.RootPath, false, 0, 0, request.Skip, request.Take, false, Array.Empty<PipelineExecutionResultSummary>());
        }

        // A take of zero or less becomes 100 and is then clamped to 1..MaxTake, and a negative
        // skip becomes 0. For example, Take=0 and Skip=-5 give take 100 and skip 0.
        var take = Math.Clamp(request.Take <= 0 ? 100 : request.Take, 1, MaxTake);
        var skip = Math.Max(0, request.Skip);
        var total = operations.CountDocuments("pipeline-execution-results");
        // Every result document is loaded, ordered by updatedAt, and filtered in memory. Total is
        // the unfiltered count, while paging and hasMore use the filtered array. For example, 250
        // matches with skip 200 and take 100 return 50 items, and hasMore is false; the long cast
        // keeps the sum from overflowing.
        var allItems = operations.ListDocuments("pipeline-execution-results", 0, Math.Max(total, 0), "updatedAt", false)
            .Select(ParseResultDocument)
            .Select(item => ApplyWorkflowLifecycle(item, allowTerminalMutation: true))
            .Where(item => Matches(item, request))
            .ToArray();
        var items = allItems.Skip(skip).Take(take).ToArray();
        return new PipelineExecutionResultsPage(_workspaceServices.CurrentWorkspace?.Name, _workspaceServices.CurrentWorkspace?.RootPath, true, total, allItems.Length, skip, take, (long)skip + items.Length < allItems.Length, items);
    }

    public PipelineExecutionResultDetail GetResult(string resultId)
    {
        // Whitespace-only ids are rejected, and the lookup uses the trimmed id. A missing document
        // yields a not-found detail rather than an exception.
        if (string.IsNullOrWhiteSpace(resultId))
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.Validation, "Result id is required.", new { resultId });
        }

        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-results", resultId.Trim());
        return document is null
            ? new PipelineExecutionResultDetail(false, resultId.Trim(), null)
            : new PipelineExecutionResultDetail(true, resultId.Trim(), ApplyWorkflowLifecycle(ParseResultDocument(document), allowTerminalMutation: true));
    }

    /// <summary>
    /// Polls every 250 ms and rewrites the run record on each non-terminal poll. Any exception,
    /// including one thrown during finalization, ends the loop and is stored as a failure record.
    /// </summary>
    private async Task MonitorCertificationRunAsync(LiveRun live)
    {
        try
        {
            while (true)
            {
                var status = _certification.GetStatus(live.CertificationRunId, 0, 100);
                if (IsTerminal(status.State))
                {
                    FinalizeLiveRun(live, status);
                    return;
                }

                WriteRunRecord(live, status, null);
                await Task.Delay(250);
            }
        }
        catch (Exception ex)
        {
            WriteFailureRecord(live, ex);
        }
    }

    private void FinalizeLiveRun(LiveRun live, ExtractorCertificationRunStatusResult status)
    {
        // Only the first caller to pass TryFinalize writes the final records; a later call from
        // the monitor or GetStatus returns without writing.
        if (!live.TryFinalize())
        {
            return;
        }

        // A missing finish time falls back to the current time.
        var finishedAt = status.FinishedAt ?? DateTimeOffset.UtcNow;
        // Result records must be written first, because WriteRunRecord reads the
        // "runId:extractorId" result document to fill in the terminal fields.
        WriteResultRecords(live, status, finishedAt);
        WriteRunRecord(live, status, finishedAt);
        // The live entry is removed last, so GetStatus still finds it until both records exist.
        _liveRuns.TryRemove(live.RunId, out _);
    }

    private void WriteRunRecord(LiveRun live, ExtractorCertificationRunStatusResult status, DateTimeOffset? finishedAt)
    {
        var operations = _workspaceServices.Operations;
        // With no operations repository the record is silently skipped.
        if (operations is null)
        {
            return;
        }

        ExtractorPipelineExecutionStatusResult data = CreateStatus(live, status, finishedAt);
        if (finishedAt.HasValue)
        {
            // The result document key joins the run id and extractor id with a colon, matching the
            // id the results are stored under.
            var resultDocument = operations.GetDocument("pipeline-execution-results", live.RunId + ":" + live.ExtractorId);
            if (resultDocument is not null)
            {
                var detail = ParseResultDocument(resultDocument);
                // Terminal fields are copied from the stored result, but ExecutionTarget is
                // rebuilt from the live target and destination instead of being read from the
                // document.
                data = data with
                {
                    Status = detail.Status,
                    Evidence = detail.Evidence,
                    Validation = detail.Validation,
                    DestinationWrite = detail.DestinationWrite,
                    Error = detail.Error,
                    Counts = detail.Counts,
                    Items = detail.Items,
                    HasMoreItems = detail.HasMoreItems,
                    WorkflowRunId = detail.WorkflowRunId,
                    WorkflowRun = detail.WorkflowRun,
                    ResultId = detail.ResultId,
                    ExecutionTarget = CreateTargetSummary(live.Target, live.Destination),
                    CertificationResultKey = detail.CertificationResultKey,
                    CertificationProvenance = detail.CertificationProvenance,
                    Handoff = detail.Handoff,
                    Lifecycle = detail.Lifecycle,
                };
            }
        }

        // The lifecycle is applied before serialising, so the stored run record already reflects
        // any lifecycle changes.
        data = ApplyWorkflowLifecycle(data, allowTerminalMutation: true);
        // Run documents use schema "pipeline-execution-run.v2". The destination write is stored
        // under the name Destination, and UpdatedAt is stamped at write time.
        var document = new
        {
            schemaVersion = "pipeline-execution-run.v2",
            live.RunId,
            live.PipelineId,
            live.ExtractorId,
            live.CertificationRunId,
            CertificationResultKey = CreateCertificationResultKey(live),
            live.CertificationProvenance,
            live.PreviewHash,
            data.State,
            data.Status,
            data.Phase,
            data.StartedAt,
            data.FinishedAt,
            data.DurationMs,
            data.ItemCount,
            data.ResultIds,
            Destination = data.DestinationWrite,
            data.Validation,
            data.Evidence,
            data.Counts,
            data.Items,
            data.HasMoreItems,
            data.WorkflowRunId,
            data.WorkflowRun,
            data.Handoff,
            data.Lifecycle,
            data.ResultId,
            data.ExecutionTarget,
            data.Error,
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        // The upsert is keyed by run id, so each poll overwrites the same document instead of
        // adding new ones.
        operations.UpsertDocument("pipeline-execution-runs", live.RunId, JsonSerializer.Serialize(document, JsonOptions));
    }
}
