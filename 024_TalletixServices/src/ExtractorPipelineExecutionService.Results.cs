/*
 * Turns a finished extractor certification run into stored pipeline execution records and, for
 * queue destinations, hands the extracted items to a work queue tied to a workflow ledger run.
 * WriteResultRecords reads the stored certification evidence and classifies the run. For queue
 * destinations it then runs ExecuteQueueDestination, and it writes one result JSON under a per-run
 * key and a per-extractor "latest" key, plus a run-stat row. ExecuteQueueDestination works through
 * fixed stages: prerequisites, classification, validation gate, mapper, workflow run, then
 * per-item handoff. Each early exit reports counts only up to its stage. WriteFailureRecord writes
 * a failed record under the same keys when monitoring throws, while CreateStatus only builds a
 * status snapshot and writes nothing.
 */
using Talletix.Data;
using System.Text.Json;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    private void WriteResultRecords(LiveRun live, ExtractorCertificationRunStatusResult status, DateTimeOffset finishedAt)
    {
        // Without an operations repository the method returns before anything is written, so the
        // queue handoff further down is skipped as well.
        if (_workspaceServices.Operations is not { } operations)
            return;
        var item = GetRunItem(status, live.ExtractorId);
        // The result id joins run and extractor, so run "r1" with extractor "e2" gives "r1:e2".
        // WriteFailureRecord and CreateStatus build the same key, which makes their records land
        // on the same document.
        var resultId = $"{live.RunId}:{live.ExtractorId}";
        var certificationResultKey = CreateCertificationResultKey(live);
        // Each section of the stored evidence may be absent, so the three lookups below stay
        // nullable and every later use has to handle null.
        var evidence = ReadJsonDocument(operations, "extractor-certification-results", certificationResultKey);
        var evidenceSummary = GetElement(evidence, "evidenceSummary");
        var inputSummary = GetElement(evidence, "inputSummary");
        var sampleSummary = GetElement(evidence, "itemSamples");
        // Samples count only when "itemSamples" is a JSON array; a missing element or an object
        // gives 0.
        int totalSampleItems = sampleSummary?.ValueKind == JsonValueKind.Array ? sampleSummary.Value.GetArrayLength() : 0;
        var certificationExecution = _certification.GetExecutionResult(live.CertificationRunId, live.ExtractorId);
        // Items from the live certification execution are preferred, and the elements inside the
        // stored samples are used only when that result or its item list is null.
        var executionItems = certificationExecution?.Items ?? GetItemElements(sampleSummary);
        // A missing item, for example when the run has no entry for this extractor, still reaches
        // Classify, and every item field below is read with null checks.
        var classification = Classify(status, item);
        // EmptyResultHasEvidence is true only when evidence exists and the item reported zero
        // items or was missing. Samples count as truncated if either the stored payload or the
        // execution result says so.
        var llmSampleEvidence = new PipelineExecutionEvidenceSummary(
            HasEvidence: evidenceSummary.HasValue,
            EmptyResultHasEvidence: (item?.ItemCount ?? 0) == 0 && evidenceSummary.HasValue,
            SampleCount: totalSampleItems,
            SamplesTruncated: PayloadContainsTruncation(sampleSummary) || certificationExecution?.ItemsTruncated == true,
            EvidenceSummary: evidenceSummary,
            InputSummary: inputSummary);
        // Both "qualified" and "qualified_empty" give a valid envelope, but the contract is valid
        // only for the exact health state "healthy".
        var validation = new PipelineExecutionValidationSummary(
            EnvelopeValid: item?.Status is "qualified" or "qualified_empty",
            ContractValid: item?.HealthState == "healthy",
            Classification: classification,
            Reason: item?.ErrorMessage);
        // Non-queue destinations skip the handoff and get the empty result, whose counts, items
        // and ids then feed the record as defaults.
        var queueResult = IsQueueDestination(live.Destination)
            ? ExecuteQueueDestination(live, item, executionItems, classification)
            : QueueDestinationExecutionResult.Empty;
        var executedWorkflowRunPreview = CreateExecutedWorkflowRunSummary(live.WorkflowRun, queueResult.WorkflowRunId);
        // A status override from the handoff wins. On a successful handoff or a non-queue
        // destination it is null, so the certification classification stands.
        var statusOverride = queueResult.StatusOverride ?? classification;
        // For non-queue destinations the write is reported as done, keyed by the result id,
        // because this record is the only write made for them here.
        var destination = IsQueueDestination(live.Destination)
            ? queueResult.Destination
            : new PipelineExecutionDestinationWriteSummary(
            Kind: live.Destination.Kind,
            Collection: live.Destination.Collection,
            Key: resultId,
            Written: true,
            Error: null);
        // An error from the certification item takes precedence, and the handoff's fatal error
        // fills the slot only when the item carried no class and no message.
        PipelineExecutionErrorSummary? error = !string.IsNullOrWhiteSpace(item?.ErrorClass) || !string.IsNullOrWhiteSpace(item?.ErrorMessage)
            ? new PipelineExecutionErrorSummary(item?.ErrorClass, item?.ErrorMessage)
            : null;
        if (queueResult.FatalError is not null && error is null)
            error = new PipelineExecutionErrorSummary("QueueDestination", queueResult.FatalError);

        // The handoff is marked complete because this runs after the run has finished.
        // Reconciliation depends only on the failure counts, and the reason falls back to the
        // destination error when there is no fatal error.
        var handoff = new PipelineExecutionHandoffSummary(
            Status: statusOverride,
            Complete: true,
            RequiresReconciliation: HasHandoffFailures(queueResult.Counts),
            FinishedAt: finishedAt,
            Counts: queueResult.Counts,
            Reason: queueResult.FatalError ?? destination.Error);
        var workflowLifecycle = EvaluateWorkflowLifecycle(live.RunId, executedWorkflowRunPreview, queueResult.WorkflowRunId, handoff, allowTerminalMutation: true);
        // The anonymous object is the v2 result schema, while WriteFailureRecord writes v1 with
        // fewer fields. Its JSON names come from JsonOptions.
        var result = new
        {
            SchemaVersion = "pipeline-execution-result.v2",
            ResultId = resultId,
            RunId = live.RunId,
            PipelineId = live.PipelineId,
            ExtractorId = live.ExtractorId,
            CertificationRunId = live.CertificationRunId,
            CertificationResultKey = certificationResultKey,
            CertificationProvenance = live.CertificationProvenance,
            Status = statusOverride,
            CertificationStatus = item?.Status,
            HealthState = item?.HealthState,
            StartedAt = item?.StartedAt ?? status.StartedAt,
            FinishedAt = finishedAt,
            ItemCount = item?.ItemCount,
            Evidence = llmSampleEvidence,
            Validation = validation,
            Destination = destination,
            Target = CreateTargetSummary(live.Target, live.Destination),
            Counts = queueResult.Counts,
            Items = queueResult.Items,
            HasMoreItems = queueResult.HasMoreItems,
            WorkflowRunId = queueResult.WorkflowRunId,
            WorkflowRun = executedWorkflowRunPreview,
            Handoff = handoff,
            Lifecycle = workflowLifecycle,
            Error = error,
            Diagnostics = item?.Diagnostics ?? [],
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // The serialized JSON is reused for both upserts, so the history entry and the latest
        // entry always match.
        var resultJson = JsonSerializer.Serialize(result, JsonOptions);
        operations.UpsertDocument("pipeline-execution-results", resultId, resultJson);
        // The "latest" key depends only on the extractor, so each run of that extractor replaces
        // the previous latest record.
        operations.UpsertDocument("pipeline-execution-latest", $"latest:{live.ExtractorId}", resultJson);
        // ValidCount falls back to the execution item count when there are no handoff counts. The
        // input signature is computed only when the evidence lacks one, explicit truncation flags
        // in the evidence win over sample truncation, and the duration is clamped at zero.
        operations.UpsertExtractorRunStat(new ExtractorRunStatUpsert
        {
            StatId = $"pipeline:{resultId}",
            SourceKind = "pipelineExecution",
            RunId = live.RunId,
            ResultId = resultId,
            PipelineId = live.PipelineId,
            ExtractorId = live.ExtractorId,
            Mode = item?.Mode,
            Status = statusOverride,
            HealthState = item?.HealthState,
            ItemCount = item?.ItemCount,
            ValidCount = queueResult.Counts?.Valid ?? executionItems.Count,
            MappedCount = queueResult.Counts?.Mapped,
            EnqueuedCount = queueResult.Counts?.Enqueued,
            DuplicatesSkipped = queueResult.Counts?.DuplicatesSkipped,
            InputSignature = ReadString(inputSummary, "inputSignature") ?? CreateInputSignature(live.ExtractorId, inputSummary),
            SourceUrl = GetStringAny(evidenceSummary, inputSummary, "sourceUrl", "url", "finalUrl", "pageUrl"),
            TraversalComplete = GetBoolAny(evidenceSummary, "traversalComplete", "coverageComplete"),
            Truncated = GetBoolAny(evidenceSummary, "truncated", "partial", "resultTruncated", "limitReached", "capped") ?? llmSampleEvidence.SamplesTruncated,
            SummaryJson = CreatePipelineStatSummaryJson(evidenceSummary, item?.Diagnostics ?? [], queueResult.Counts),
            StartedAt = item?.StartedAt ?? status.StartedAt,
            FinishedAt = finishedAt,
            ObservedAt = finishedAt,
            DurationMs = Math.Max(0, (long)(finishedAt - live.StartedAt).TotalMilliseconds),
            WorkflowName = live.Destination.WorkflowName ?? live.Target?.WorkflowName,
            WorkerQueueName = live.Destination.QueueName ?? live.Target?.QueueName,
            ErrorClass = error?.Class,
            ErrorMessage = error?.Message
        });
    }

    /// <summary>
    /// Returns counts in ten positional slots. Judging by the final construction they are
    /// extracted, valid, mapped, enqueued, linked, duplicate, a seventh slot filled only on gate
    /// rejection, mapper failures, queue failures and ledger failures.
    /// </summary>
    private QueueDestinationExecutionResult ExecuteQueueDestination(
        LiveRun live,
        ExtractorCertificationRunItemStatus? item,
        IReadOnlyList<JsonElement> executionItems,
        string certificationClassification)
    {
        var target = live.Target;
        // The extracted count prefers the certification item's own count over the number of
        // execution items.
        var extracted = item?.ItemCount ?? executionItems.Count;
        // One summary list is shared by the local Failed function and every exit path, so per-item
        // summaries collected before an exit are returned with it.
        var summaries = new List<PipelineExecutionItemSummary>();
        // An exit before any handoff keeps only the extracted count, with the message as the fatal
        // error.
        QueueDestinationExecutionResult Failed(string error, string status) => new(
            CreateQueueWriteSummary(live, null, null, false, error),
            new PipelineExecutionCounts(extracted, 0, 0, 0, 0, 0, 0, 0, 0, 0),
            summaries,
            false,
            FatalError: error,
            StatusOverride: status);
        // Without a resolved target there are no names, gates or mapper to use, so the run fails
        // before touching any repository.
        if (target is null)
        {
            return Failed(
                "Queue destination execution target was not resolved.",
                "failed");
        }

        var queue = _workspaceServices.Queue;
        var ledger = _workspaceServices.WorkflowLedger;
        // Names from the destination win over those from the target, and blank values count as
        // missing. The ledger stage falls back to the queue name.
        var queueName = TrimToNull(live.Destination.QueueName) ?? TrimToNull(target.QueueName);
        var workflowName = TrimToNull(live.Destination.WorkflowName) ?? TrimToNull(target.WorkflowName);
        var stageName = TrimToNull(target.WorkflowStage) ?? queueName;
        // The repository and name checks below all run before any ledger or queue write, so these
        // failures leave no partial work behind.
        if (queue is null)
        {
            return Failed(
                "Workspace queue repository is not open.",
                "failed");
        }

        if (ledger is null)
        {
            return Failed(
                "Workflow ledger repository is not open.",
                "failed");
        }

        if (string.IsNullOrWhiteSpace(queueName))
        {
            return Failed(
                "Queue destination did not resolve a queue name.",
                "failed");
        }

        if (string.IsNullOrWhiteSpace(workflowName))
        {
            return Failed(
                "Queue destination did not resolve a workflow name.",
                "failed");
        }

        if (string.IsNullOrWhiteSpace(stageName))
        {
            return Failed(
                "Queue destination did not resolve a workflow ledger stage.",
                "failed");
        }

        // Any other classification, for example "failed", stops the handoff without a fatal error.
        // The classification is passed through as the status, and the handoff reason then comes
        // from the write summary's error.
        if (certificationClassification != "succeeded" && certificationClassification != "empty")
        {
            return new QueueDestinationExecutionResult(
                CreateQueueWriteSummary(
                    live,
                    workflowName,
                    null,
                    false,
                    $"Extractor certification status '{certificationClassification}' did not produce queue work."),
                new PipelineExecutionCounts(extracted, 0, 0, 0, 0, 0, 0, 0, 0, 0),
                summaries,
                false,
                StatusOverride: certificationClassification);
        }

        // An empty certification, or one that succeeded with no items, still resolves the workflow
        // run so its id is recorded, but nothing is enqueued and the status becomes "empty".
        if (certificationClassification == "empty" || executionItems.Count == 0)
        {
            WorkflowRun workflowRun;
            try
            {
                workflowRun = ResolveWorkflowRun(ledger, workflowName, live);
            }
            catch (Exception ex)
            {
                return new QueueDestinationExecutionResult(
                    CreateQueueWriteSummary(live, workflowName, null, false, ex.Message),
                    new PipelineExecutionCounts(extracted, 0, 0, 0, 0, 0, 0, 0, 0, 0),
                    summaries,
                    false,
                    FatalError: ex.Message,
                    StatusOverride: "failed");
            }

            return new QueueDestinationExecutionResult(
                CreateQueueWriteSummary(live, workflowName, workflowRun.Id, false, null),
                new PipelineExecutionCounts(extracted, 0, 0, 0, 0, 0, 0, 0, 0, 0),
                summaries,
                false,
                WorkflowRunId: workflowRun.Id,
                StatusOverride: "empty");
        }

        // The sample root is built once and serves as both the gate input and, when there is no
        // mapper, the payload source.
        var handoffSample = CreatePipelineSampleRoot(target, executionItems);
        if (!string.IsNullOrWhiteSpace(target.ValidationGateId))
        {
            var validation = _validationGates.CheckSample(new PipelineValidationSampleCheckRequest(
                target.ValidationGateId!,
                target.PipelineId,
                null,
                handoffSample), new PipelineValidationSampleCheckOptions(MaxHandoffPayloadBytes, 100));
            if (!validation.Valid)
            {
                // At most 100 gate issues become rejected summaries. The more-items flag reports
                // whether further diagnostics were dropped.
                foreach (var issue in validation.Diagnostics.Take(100))
                    summaries.Add(new PipelineExecutionItemSummary(null, queueName, null, "rejected", issue.Message));
                // A rejection counts every execution item in the seventh slot and fails the run
                // before any workflow run is resolved.
                return new QueueDestinationExecutionResult(
                    CreateQueueWriteSummary(live, workflowName, null, false, "Validation gate rejected extractor output."),
                    new PipelineExecutionCounts(extracted, 0, 0, 0, 0, 0, executionItems.Count, 0, 0, 0),
                    summaries,
                    validation.Diagnostics.Count > summaries.Count,
                    FatalError: "Validation gate rejected extractor output.",
                    StatusOverride: "failed");
            }
        }

        // Without a mapper the gate-checked sample root is used unchanged as the source of queue
        // payloads.
        var mapperInput = handoffSample;
        if (!string.IsNullOrWhiteSpace(target.MapperId))
        {
            // The mapper is limited to the number of execution items, with both payload byte
            // limits set to the same handoff maximum.
            var mapped = _mappers.TransformSample(new PipelineMapperSampleTransformRequest(
                target.MapperId!,
                target.PipelineId,
                null,
                handoffSample,
                MaxItems: executionItems.Count,
                MaxDiagnostics: 100,
                IncludeOutputSample: true), new PipelineMapperSampleTransformOptions(
                MaxHandoffPayloadBytes,
                MaxHandoffPayloadBytes,
                executionItems.Count,
                100));
            // A failed mapper, or one that returns no output, counts every execution item as both
            // valid and mapper-failed and reports up to 100 of its diagnostics.
            if (!mapped.Success || mapped.Output is null)
            {
                foreach (var issue in mapped.Diagnostics.Take(100))
                    summaries.Add(new PipelineExecutionItemSummary(null, queueName, null, "failed", issue.Message));
                return new QueueDestinationExecutionResult(
                    CreateQueueWriteSummary(live, workflowName, null, false, "Mapper failed to produce queue payloads."),
                    new PipelineExecutionCounts(extracted, executionItems.Count, 0, 0, 0, 0, 0, executionItems.Count, 0, 0),
                    summaries,
                    mapped.Diagnostics.Count > summaries.Count,
                    FatalError: "Mapper failed to produce queue payloads.",
                    StatusOverride: "failed");
            }

            mapperInput = mapped.Output.Value;
        }

        var mappedItems = GetItemElements(mapperInput);
        // Zero payloads after mapping is fatal here, unlike the empty-certification path, because
        // the certification did report items.
        if (mappedItems.Count == 0)
        {
            return new QueueDestinationExecutionResult(
                CreateQueueWriteSummary(live, workflowName, null, false, "Mapper produced no queue payload items."),
                new PipelineExecutionCounts(extracted, executionItems.Count, 0, 0, 0, 0, 0, executionItems.Count, 0, 0),
                summaries,
                false,
                FatalError: "Mapper produced no queue payload items.",
                StatusOverride: "failed");
        }

        // The workflow run is resolved only after mapping yields items. If resolving throws, all
        // mapped items are counted in the ledger-failure slot.
        WorkflowRun run;
        try
        {
            run = ResolveWorkflowRun(ledger, workflowName, live);
        }
        catch (Exception ex)
        {
            return new QueueDestinationExecutionResult(
                CreateQueueWriteSummary(live, workflowName, null, false, ex.Message),
                new PipelineExecutionCounts(extracted, executionItems.Count, mappedItems.Count, 0, 0, 0, 0, 0, 0, mappedItems.Count),
                summaries,
                false,
                FatalError: ex.Message,
                StatusOverride: "failed");
        }

        int enqueued = 0, linked = 0, duplicate = 0, mapperFailed = 0, queueFailed = 0, ledgerFailed = 0;
        bool truncated = false;

        foreach (var mappedItem in mappedItems)
        {
            // An item without a stable key, or whose queue group cannot be resolved, counts as a
            // mapper failure and is skipped, and the loop moves on to the next item.
            var key = ResolveItemKey(mappedItem, target);
            if (key is null)
            {
                mapperFailed++;
                AddSummary(summaries, new PipelineExecutionItemSummary(null, queueName, null, "failed", "Mapped payload did not contain a stable item key."));
                continue;
            }

            if (!DestinationQueueGroupResolver.TryResolve(mappedItem, target.Destination?.Mutation.QueueGroup, out var queueGroup, out var queueGroupError))
            {
                mapperFailed++;
                AddSummary(summaries, new PipelineExecutionItemSummary(key, queueName, null, "failed", queueGroupError));
                continue;
            }

            try
            {
                // Each handoff returns per-item increments that are added to the running tallies,
                // so a single item can add to several counters.
                var result = ExecuteHandoffItem(
                    live,
                    target,
                    run,
                    queueName,
                    stageName,
                    mappedItem,
                    key,
                    queueGroup,
                    queue,
                    ledger);
                enqueued += result.Enqueued;
                linked += result.LedgerLinked;
                duplicate += result.Duplicate;
                mapperFailed += result.MapperFailed;
                queueFailed += result.QueueFailed;
                ledgerFailed += result.LedgerFailed;
                AddSummary(summaries, result.Summary);
            }
            catch (Exception ex)
            {
                queueFailed++;
                AddSummary(summaries, new PipelineExecutionItemSummary(key, queueName, null, "failed", ex.Message));
            }
        }

        // Truncation is flagged when at least 100 summaries were kept and more items were mapped
        // than summarized.
        if (summaries.Count >= 100 && mappedItems.Count > summaries.Count)
            truncated = true;

        var counts = new PipelineExecutionCounts(
            extracted,
            executionItems.Count,
            mappedItems.Count,
            enqueued,
            linked,
            duplicate,
            0,
            mapperFailed,
            queueFailed,
            ledgerFailed);

        // Queue or ledger failures take precedence. The key message is used only when nothing was
        // enqueued or deduplicated and some items failed mapping; queue-group errors count here
        // too. For example, 3 keyless items give that message, but 2 enqueued and 1 keyless give
        // no fatal error.
        var fatalError = queueFailed > 0 || ledgerFailed > 0
            ? "One or more queue destination writes failed."
            : enqueued == 0 && duplicate == 0 && mapperFailed > 0
                ? "No queue items were enqueued because mapped payloads did not contain stable item keys."
                : null;

        // The write counts as done only when at least one item was enqueued, and with no fatal
        // error the status override stays null so the certification classification stands.
        return new QueueDestinationExecutionResult(
            CreateQueueWriteSummary(live, workflowName, run.Id, enqueued > 0, fatalError),
            counts,
            summaries,
            truncated,
            WorkflowRunId: run.Id,
            FatalError: fatalError,
            StatusOverride: fatalError is null ? null : "failed");
    }

    /// <summary>
    /// Writes a failed record built only from the live run and the exception, with no certification
    /// data, under the same result and latest keys as WriteResultRecords.
    /// </summary>
    private void WriteFailureRecord(LiveRun live, Exception ex)
    {
        if (_workspaceServices.Operations is not { } operations)
            return;
        // The failure time is taken now, so the duration covers everything from the run start
        // until the failure was caught.
        var finishedAt = DateTimeOffset.UtcNow;
        var resultId = $"{live.RunId}:{live.ExtractorId}";
        // Evidence and validation are fixed as absent and failed, and the destination is reported
        // as not written, carrying the exception message.
        var result = new
        {
            SchemaVersion = "pipeline-execution-result.v1",
            ResultId = resultId,
            RunId = live.RunId,
            PipelineId = live.PipelineId,
            ExtractorId = live.ExtractorId,
            CertificationRunId = live.CertificationRunId,
            CertificationResultKey = CreateCertificationResultKey(live),
            CertificationProvenance = live.CertificationProvenance,
            Status = "failed",
            StartedAt = live.StartedAt,
            FinishedAt = finishedAt,
            ItemCount = (int?)null,
            Evidence = new PipelineExecutionEvidenceSummary(false, false, 0, false, null, null),
            Validation = new PipelineExecutionValidationSummary(false, false, "failed", ex.Message),
            Destination = new PipelineExecutionDestinationWriteSummary(
            Kind: live.Destination.Kind,
            Collection: live.Destination.Collection,
            Key: resultId,
            Written: false,
            Error: ex.Message),
            Target = CreateTargetSummary(live.Target, live.Destination),
            Error = new PipelineExecutionErrorSummary(ex.GetType().Name, ex.Message),
            Diagnostics = new[]
            {
                new ExtractorCertificationDiagnostic(
                    ExtractorCertificationDiagnosticSeverity.Error,
                    $"Pipeline execution monitor failed: {ex.Message}",
                    live.ExtractorId,
                    RunId: live.RunId)
            },
            UpdatedAt = DateTimeOffset.UtcNow
        };
        var resultJson = JsonSerializer.Serialize(result, JsonOptions);
        operations.UpsertDocument("pipeline-execution-results", resultId, resultJson);
        operations.UpsertDocument("pipeline-execution-latest", $"latest:{live.ExtractorId}", resultJson);
        // With no evidence available, the input signature is computed from the extractor id alone,
        // and the summary holds just the exception message.
        operations.UpsertExtractorRunStat(new ExtractorRunStatUpsert
        {
            StatId = $"pipeline:{resultId}",
            SourceKind = "pipelineExecution",
            RunId = live.RunId,
            ResultId = resultId,
            PipelineId = live.PipelineId,
            ExtractorId = live.ExtractorId,
            Status = "failed",
            InputSignature = CreateInputSignature(live.ExtractorId, null),
            SummaryJson = JsonSerializer.Serialize(new { message = ex.Message }, JsonOptions),
            StartedAt = live.StartedAt,
            FinishedAt = finishedAt,
            ObservedAt = finishedAt,
            DurationMs = Math.Max(0, (long)(finishedAt - live.StartedAt).TotalMilliseconds),
            WorkflowName = live.Destination.WorkflowName ?? live.Target?.WorkflowName,
            WorkerQueueName = live.Destination.QueueName ?? live.Target?.QueueName,
            ErrorClass = ex.GetType().Name,
            ErrorMessage = ex.Message
        });
    }

    /// <summary>
    /// Builds a status snapshot from the certification status without reading or writing any stored
    /// document.
    /// </summary>
    private ExtractorPipelineExecutionStatusResult CreateStatus(
        LiveRun live,
        ExtractorCertificationRunStatusResult status,
        DateTimeOffset? finishedAt)
    {
        var item = GetRunItem(status, live.ExtractorId);
        var classification = Classify(status, item);
        // Any terminal certification state is shown as "completed", with the classification as
        // status. Before that the state passes through and the status reads "running".
        var terminal = IsTerminal(status.State);
        // Result ids exist only once the run is terminal. They use the same key format as the
        // written records, and the destination write is reported as done from terminal state
        // alone.
        string[] resultIds = terminal ? [$"{live.RunId}:{live.ExtractorId}"] : [];
        // While the run is unfinished, the duration is measured up to the current time. A workflow
        // run id is reported only when the run strategy is "existing".
        return new ExtractorPipelineExecutionStatusResult(
            RunId: live.RunId,
            PipelineId: live.PipelineId,
            ExtractorId: live.ExtractorId,
            CertificationRunId: live.CertificationRunId,
            State: terminal ? "completed" : status.State,
            Status: terminal ? classification : "running",
            StartedAt: live.StartedAt,
            FinishedAt: finishedAt,
            DurationMs: Math.Max(0, (long)((finishedAt ?? DateTimeOffset.UtcNow) - live.StartedAt).TotalMilliseconds),
            ItemCount: item?.ItemCount,
            Evidence: new PipelineExecutionEvidenceSummary(
                HasEvidence: item?.Status == "qualified_empty",
                EmptyResultHasEvidence: item?.Status == "qualified_empty",
                SampleCount: 0,
                SamplesTruncated: false,
                EvidenceSummary: null,
                InputSummary: null),
            Validation: new PipelineExecutionValidationSummary(
                EnvelopeValid: item?.Status is "qualified" or "qualified_empty",
                ContractValid: item?.HealthState == "healthy",
                Classification: terminal ? classification : "running",
                Reason: item?.ErrorMessage),
            DestinationWrite: new PipelineExecutionDestinationWriteSummary(
                Kind: live.Destination.Kind,
                Collection: live.Destination.Collection,
                Key: terminal ? resultIds.FirstOrDefault() : null,
                Written: terminal,
                Error: null,
                DestinationId: live.Destination.DestinationId,
                QueueName: live.Destination.QueueName,
                WorkflowName: live.Destination.WorkflowName,
                WorkflowStage: live.Destination.WorkflowStage ?? live.Target?.WorkflowStage),
            Error: !string.IsNullOrWhiteSpace(item?.ErrorClass) || !string.IsNullOrWhiteSpace(item?.ErrorMessage)
                ? new PipelineExecutionErrorSummary(item?.ErrorClass, item?.ErrorMessage)
                : null,
            ResultIds: resultIds,
            Diagnostics: item?.Diagnostics ?? status.Diagnostics,
            null,
            null,
            false,
            WorkflowRunId: live.WorkflowRun?.Strategy == "existing" ? live.WorkflowRun.WorkflowRunId : null,
            ResultId: resultIds.FirstOrDefault(),
            ExecutionTarget: CreateTargetSummary(live.Target, live.Destination),
            CertificationResultKey: CreateCertificationResultKey(live),
            CertificationProvenance: live.CertificationProvenance,
            WorkflowRun: live.WorkflowRun,
            "extracting",
            null,
            null);
    }
}
