/*
 * Hands off mapped pipeline items to a script queue and a workflow ledger, and guards pipeline
 * starts with idempotency reservations. ExecuteHandoffItem records each item's progress in a
 * journal document ("prepared", "ledger_linked", "queue_enqueued", "completed", or one of
 * "duplicate", "ledger_failed", "queue_failed"), so a repeated call for the same run and item key
 * resumes from the stored state instead of writing twice. The start side validates the caller's
 * key, hashes the request semantics, and either resolves an existing reservation or creates one
 * plus a pending run document. The record key from CreateIdempotencyRecordKey must keep its
 * "start:" prefix, because PersistStartedPipelineReservation strips it to recover the key hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService
{
    /// <summary>
    /// Moves one mapped item through ledger upsert, queue enqueue and ledger event, writing the
    /// journal after each durable step so a crash or retry can tell which steps already happened.
    /// Returns a duplicate, enqueued or failed result; failed results carry flags saying whether
    /// the queue or ledger may have been written and whether reconciliation is needed.
    /// </summary>
    private PipelineHandoffItemResult ExecuteHandoffItem(
        LiveRun live,
        PipelineExecutionTarget target,
        WorkflowRun workflowRun,
        string queueName,
        string workflowStage,
        JsonElement mappedItem,
        string itemKey,
        string schedulingGroup,
        IScriptQueueRepository queue,
        IWorkflowLedgerRepository ledger)
    {
        // The journal lives in the operations repository, so nothing can proceed without it.
        var operations = _workspaceServices.Operations
            ?? throw new InvalidOperationException("Workspace operations repository is not open.");

        var payloadJson = mappedItem.GetRawText();
        // Counts UTF-8 bytes, not characters, so a payload of non-ASCII text can exceed the limit
        // with fewer characters. The rejection happens before any journal, ledger or queue write,
        // which is why only payloadRejectedBeforeDurability is true.
        if (Encoding.UTF8.GetByteCount(payloadJson) > MaxHandoffPayloadBytes)
        {
            return PipelineHandoffItemResult.CreateFailed(
                itemKey,
                queueName,
                null,
                "Mapped queue payload exceeds the bounded handoff journal limit.",
                queueWriteMayHaveOccurred: false,
                queueDurabilityUnknown: false,
                payloadRejectedBeforeDurability: true,
                requiresReconciliation: false,
                ledgerRollbackProven: false,
                ledgerWriteMayHaveOccurred: false);
        }

        // The same run and item key always map to the same journal document; hashing the item key
        // keeps the key a fixed length regardless of the item key's content.
        var journalKey = CreateHandoffRecordKey(live.RunId, itemKey);
        var payloadHash = Hash(payloadJson);
        // A null journal means no earlier attempt for this run and item reached the journal;
        // journalAlreadyExisted later decides whether the queue must be scanned for a previous
        // delivery.
        var journal = ReadHandoffJournal(operations, journalKey);
        var journalAlreadyExisted = journal is not null;
        if (journal is null)
        {
            var prepared = new PipelineHandoffJournal(
                live.RunId,
                live.PipelineId,
                live.ExtractorId,
                workflowRun.WorkflowName,
                workflowRun.Id,
                queueName,
                workflowStage,
                itemKey,
                schedulingGroup,
                payloadHash,
                payloadJson,
                null,
                Status: "prepared",
                QueueEnqueued: false,
                LedgerLinked: false,
                RequiresReconciliation: false,
                Reason: null,
                CreatedAt: DateTimeOffset.UtcNow,
                UpdatedAt: DateTimeOffset.UtcNow);

            if (!operations.TryCreateDocument("pipeline-execution-handoffs", journalKey, SerializeHandoffJournal(prepared)))
            {
                // Another execution instance won the race after our read; reload its reservation.
                journalAlreadyExisted = true;
                journal = ReadHandoffJournal(operations, journalKey)
                    ?? throw new InvalidOperationException("Pipeline handoff journal reservation was lost.");
                // A reloaded reservation must describe exactly this write; a differing payload
                // hash or queue makes validation throw rather than reuse another attempt's
                // journal.
                ValidateHandoffJournal(journal, live, workflowRun, queueName, itemKey, schedulingGroup, payloadHash);
            }
            else
            {
                journal = prepared;
                // Test hook fired only after the prepared journal is durably created; it is
                // skipped when no injector is set.
                _faultInjector?.AfterPersistenceBoundary("handoff.prepared");
            }
        }
        else
        {
            // An existing journal for the same item key but a changed payload or binding throws
            // here instead of being overwritten.
            ValidateHandoffJournal(journal, live, workflowRun, queueName, itemKey, schedulingGroup, payloadHash);
            // "duplicate" is terminal: the ledger and queue are not touched again.
            if (string.Equals(journal.Status, "duplicate", StringComparison.Ordinal))
            {
                return PipelineHandoffItemResult.CreateDuplicate(
                    itemKey,
                    queueName,
                    journal.LedgerItemId,
                    journal.Reason ?? "Workflow ledger already contains this item key.");
            }

            // A clean "completed" journal short-circuits with the already-delivered flag set; if
            // it still requires reconciliation, every step below runs again.
            if (string.Equals(journal.Status, "completed", StringComparison.Ordinal) && !journal.RequiresReconciliation)
            {
                return PipelineHandoffItemResult.CreateEnqueued(itemKey, queueName, journal.LedgerItemId, true);
            }
        }

        // A ledger item with this key from a different workflow run means the key is already
        // claimed elsewhere, so the item is marked duplicate; an item from the same run is reused
        // below.
        var existingByKey = ledger.GetItem(workflowRun.WorkflowName, itemKey);
        if (existingByKey is not null && !string.Equals(existingByKey.RunId, workflowRun.Id, StringComparison.Ordinal))
        {
            var duplicateJournal = journal with
            {
                LedgerItemId = existingByKey.Id,
                Status = "duplicate",
                LedgerLinked = true,
                RequiresReconciliation = false,
                Reason = "Workflow ledger already contains this item key in another run.",
                UpdatedAt = DateTimeOffset.UtcNow
            };
            WriteHandoffJournal(operations, journalKey, duplicateJournal);
            return PipelineHandoffItemResult.CreateDuplicate(itemKey, queueName, existingByKey.Id, duplicateJournal.Reason);
        }

        WorkflowItem item;
        try
        {
            // A same-run ledger item from an earlier attempt is reused; otherwise a new item is
            // written as "queued" with priority 1 and at most 3 attempts, falling back to item
            // type "pipeline.queue" when the target has no destination input type.
            item = existingByKey ?? ledger.UpsertItem(new WorkflowItemUpsert
            {
                WorkflowName = workflowRun.WorkflowName,
                ItemKey = itemKey,
                ItemType = target.Destination?.Input.ItemType ?? "pipeline.queue",
                RunId = workflowRun.Id,
                Stage = workflowStage,
                State = "queued",
                Priority = 1,
                MaxAttempts = 3,
                MetadataJson = BuildLedgerItemMetadataJson(live, queueName, schedulingGroup, mappedItem)
            });
            if (existingByKey is null)
            {
                // Fires only when this call actually wrote a new ledger item.
                _faultInjector?.AfterPersistenceBoundary("handoff.ledger-item-written");
            }
            journal = journal with
            {
                LedgerItemId = item.Id,
                Status = "ledger_linked",
                LedgerLinked = true,
                Reason = null,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            // Persisting the ledger item id before enqueueing lets a resumed call find the item
            // and check the queue for it.
            WriteHandoffJournal(operations, journalKey, journal);
        }
        catch (Exception ledgerEx) when (ledgerEx is WorkflowLedgerValidationException or ArgumentException or InvalidOperationException)
        {
            WorkflowItem? observedItem = null;
            // Best-effort lookup to learn whether the failed write landed anyway; any error here
            // is treated as "not observed".
            try
            {
                observedItem = ledger.GetItem(workflowRun.WorkflowName, itemKey);
            }
            catch
            {
            }

            // The item exists for this run despite the exception, so the journal is linked and the
            // method runs again; the recursive call finds the journal and the same-run item,
            // reuses it without another upsert, and scans the queue because the journal now
            // exists.
            if (observedItem is not null && string.Equals(observedItem.RunId, workflowRun.Id, StringComparison.Ordinal))
            {
                journal = journal with
                {
                    LedgerItemId = observedItem.Id,
                    Status = "ledger_linked",
                    LedgerLinked = true,
                    RequiresReconciliation = true,
                    Reason = "Ledger write outcome was unknown but the exact item was observed: " + ledgerEx.Message,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                WriteHandoffJournal(operations, journalKey, journal);
                return ExecuteHandoffItem(live, target, workflowRun, queueName, workflowStage, mappedItem, itemKey, schedulingGroup, queue, ledger);
            }

            // No matching item was observed, so the failure is recorded as proven not written and
            // no queue write is attempted.
            journal = journal with
            {
                Status = "ledger_failed",
                RequiresReconciliation = false,
                Reason = ledgerEx.Message,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            WriteHandoffJournal(operations, journalKey, journal);
            return PipelineHandoffItemResult.CreateFailed(
                itemKey,
                queueName,
                null,
                ledgerEx.Message,
                queueWriteMayHaveOccurred: false,
                queueDurabilityUnknown: false,
                payloadRejectedBeforeDurability: false,
                requiresReconciliation: false,
                ledgerRollbackProven: true,
                ledgerWriteMayHaveOccurred: false);
        }

        // The queue scan only runs when a journal existed before this call, since a freshly
        // created journal means no earlier attempt could have enqueued. The ledger check runs
        // either way: for example a reused item with AttemptCount 1 or a changed stage counts as
        // delivered, and enqueueing is skipped.
        var queueAlreadyDelivered = (journalAlreadyExisted && QueueContainsWorkflowItem(queue, queueName, item.Id))
            || LedgerShowsQueueDelivery(item, workflowStage);
        if (!queueAlreadyDelivered)
        {
            try
            {
                // The envelope carries the ledger item id, which QueueContainsWorkflowItem later
                // reads back to detect this delivery on a retry.
                queue.Enqueue(queueName, BuildQueueEnvelope(payloadJson, item), priority: 1, maxRetries: 3, groupKey: schedulingGroup);
                _faultInjector?.AfterPersistenceBoundary("handoff.queue-item-written");
                // The queue write is done, but reconciliation stays required until the ledger
                // event below is appended.
                journal = journal with
                {
                    Status = "queue_enqueued",
                    QueueEnqueued = true,
                    RequiresReconciliation = true,
                    Reason = "Queue write succeeded; ledger event confirmation is pending.",
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                WriteHandoffJournal(operations, journalKey, journal);
            }
            catch (Exception queueEx)
            {
                // The enqueue threw, so whether the queue kept the item is unknown; the ledger
                // item exists, hence ledgerWriteMayHaveOccurred is true.
                journal = journal with
                {
                    Status = "queue_failed",
                    RequiresReconciliation = true,
                    Reason = queueEx.Message,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                WriteHandoffJournal(operations, journalKey, journal);
                return PipelineHandoffItemResult.CreateFailed(
                    itemKey,
                    queueName,
                    item.Id,
                    queueEx.Message,
                    queueWriteMayHaveOccurred: false,
                    queueDurabilityUnknown: true,
                    payloadRejectedBeforeDurability: false,
                    requiresReconciliation: true,
                    ledgerRollbackProven: false,
                    ledgerWriteMayHaveOccurred: true);
            }
        }

        try
        {
            // The event's idempotency key is built only from the pipeline run id, queue name and
            // item key, so every retry of this handoff presents the same key.
            ledger.AppendEvent(item.Id, new WorkflowEventAppend
            {
                RunId = item.RunId,
                EventType = "pipeline_queue_enqueued",
                Stage = item.Stage,
                State = item.State,
                Message = $"Pipeline execution '{live.RunId}' enqueued work to '{queueName}'.",
                IdempotencyKey = $"pipeline:{live.RunId}:{queueName}:{itemKey}",
                MetadataJson = JsonSerializer.Serialize(new
                {
                    pipelineRunId = live.RunId,
                    pipelineId = live.PipelineId,
                    extractorId = live.ExtractorId,
                    destinationId = live.Destination.DestinationId,
                    queueName,
                    idempotency = new
                    {
                        priority = 1,
                        maxAttempts = 3,
                        schedulingGroup
                    }
                }, JsonOptions)
            });
            _faultInjector?.AfterPersistenceBoundary("handoff.ledger-event-written");
        }
        catch (Exception eventEx)
        {
            // The queue item stays in place; a later call sees the existing journal, finds the
            // item id in the queue and skips enqueueing, then retries only the event.
            journal = journal with
            {
                Status = "queue_enqueued",
                QueueEnqueued = true,
                LedgerLinked = true,
                RequiresReconciliation = true,
                Reason = "Queue write succeeded but ledger event confirmation failed: " + eventEx.Message,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            WriteHandoffJournal(operations, journalKey, journal);
            return PipelineHandoffItemResult.CreateFailed(
                itemKey,
                queueName,
                item.Id,
                journal.Reason,
                queueWriteMayHaveOccurred: true,
                queueDurabilityUnknown: true,
                payloadRejectedBeforeDurability: false,
                requiresReconciliation: true,
                ledgerRollbackProven: false,
                ledgerWriteMayHaveOccurred: true);
        }

        // Reason is filled only when the queue write was skipped because an earlier delivery was
        // detected.
        journal = journal with
        {
            Status = "completed",
            QueueEnqueued = true,
            LedgerLinked = true,
            RequiresReconciliation = false,
            Reason = queueAlreadyDelivered
                ? "Recovered an already-delivered queue item and confirmed ledger provenance."
                : null,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        WriteHandoffJournal(operations, journalKey, journal);
        return PipelineHandoffItemResult.CreateEnqueued(itemKey, queueName, item.Id, queueAlreadyDelivered);
    }

    /// <summary>
    /// Produces "handoff:" + run id + ":" + 64 hex characters.
    /// </summary>
    private static string CreateHandoffRecordKey(string runId, string itemKey)
        => "handoff:" + runId + ":" + Hash(itemKey);

    /// <summary>
    /// Wraps the payload as {"payload": ..., "workflow": {itemId, workflowName, itemKey, runId}};
    /// text that does not parse as JSON is embedded as a JSON string instead of failing the
    /// handoff.
    /// </summary>
    private static string BuildQueueEnvelope(string payloadJson, WorkflowItem item)
    {
        System.Text.Json.Nodes.JsonNode? payloadNode;
        try
        {
            payloadNode = System.Text.Json.Nodes.JsonNode.Parse(payloadJson);
        }
        catch (JsonException)
        {
            payloadNode = System.Text.Json.Nodes.JsonValue.Create(payloadJson);
        }

        var envelope = new System.Text.Json.Nodes.JsonObject
        {
            ["payload"] = payloadNode,
            ["workflow"] = new System.Text.Json.Nodes.JsonObject
            {
                ["itemId"] = item.Id,
                ["workflowName"] = item.WorkflowName,
                ["itemKey"] = item.ItemKey,
                ["runId"] = item.RunId
            }
        };
        return envelope.ToJsonString(JsonOptions);
    }

    private static bool QueueContainsWorkflowItem(IScriptQueueRepository queue, string queueName, string ledgerItemId)
    {
        // Only the Pending, CheckedOut and DeadLetter states are searched; items in any other
        // state are not found here. States missing from the counts are skipped.
        var counts = queue.CountByState(queueName);
        foreach (var state in new[] { "Pending", "CheckedOut", "DeadLetter" })
        {
            if (!counts.TryGetValue(state, out var stateTotal))
            {
                continue;
            }

            // Pages of 250: a state total of 600 reads skips 0, 250 and 500, and the scan stops at
            // the first page containing the ledger item id.
            for (var skip = 0; skip < stateTotal; skip += 250)
            {
                var page = queue.ListByState(queueName, state, skip, 250);
                if (page.Any(item => string.Equals(
                        QueueLedgerConsistencyHelper.ExtractWorkflowItemId(item.JsonData),
                        ledgerItemId,
                        StringComparison.Ordinal)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Treats any sign of progress in the ledger item (an attempt made, a stage change, or a state
    /// other than "queued" or "pending") as proof the queue already delivered it.
    /// </summary>
    private static bool LedgerShowsQueueDelivery(WorkflowItem item, string originalStage)
    {
        return item.AttemptCount > 0
            || !string.Equals(item.Stage, originalStage, StringComparison.Ordinal)
            || item.State is not ("queued" or "pending");
    }

    /// <summary>
    /// Returns null when no journal document exists for the key.
    /// </summary>
    private static PipelineHandoffJournal? ReadHandoffJournal(IOperationsRepository operations, string recordKey)
    {
        var document = operations.GetDocument("pipeline-execution-handoffs", recordKey);
        return document is null ? null : JsonSerializer.Deserialize<PipelineHandoffJournal>(document.DataJson, JsonOptions);
    }

    private static void WriteHandoffJournal(IOperationsRepository operations, string recordKey, PipelineHandoffJournal journal)
        => operations.UpsertDocument("pipeline-execution-handoffs", recordKey, SerializeHandoffJournal(journal));

    /// <summary>
    /// Writes the journal as an anonymous object with a schema version, so the stored field names
    /// come from this object rather than the record's property names.
    /// </summary>
    private static string SerializeHandoffJournal(PipelineHandoffJournal journal)
        => JsonSerializer.Serialize(new
        {
            schemaVersion = "pipeline-execution-handoff.v1",
            runId = journal.PipelineRunId,
            pipelineId = journal.PipelineId,
            extractorId = journal.ExtractorId,
            workflowName = journal.WorkflowName,
            workflowRunId = journal.WorkflowRunId,
            queueName = journal.QueueName,
            workflowStage = journal.WorkflowStage,
            itemKey = journal.ItemKey,
            schedulingGroup = journal.SchedulingGroup,
            payloadHash = journal.PayloadHash,
            payloadJson = journal.PayloadJson,
            ledgerItemId = journal.LedgerItemId,
            status = journal.Status,
            queueEnqueued = journal.QueueEnqueued,
            ledgerLinked = journal.LedgerLinked,
            requiresReconciliation = journal.RequiresReconciliation,
            reason = journal.Reason,
            createdAt = journal.CreatedAt,
            updatedAt = journal.UpdatedAt
        }, JsonOptions);

    /// <summary>
    /// Ordinal comparison of the pipeline run, workflow run, queue, item key, scheduling group and
    /// payload hash; any difference throws InvalidOperationException.
    /// </summary>
    private static void ValidateHandoffJournal(
        PipelineHandoffJournal journal,
        LiveRun live,
        WorkflowRun workflowRun,
        string queueName,
        string itemKey,
        string schedulingGroup,
        string payloadHash)
    {
        if (!string.Equals(journal.PipelineRunId, live.RunId, StringComparison.Ordinal)
            || !string.Equals(journal.WorkflowRunId, workflowRun.Id, StringComparison.Ordinal)
            || !string.Equals(journal.QueueName, queueName, StringComparison.Ordinal)
            || !string.Equals(journal.ItemKey, itemKey, StringComparison.Ordinal)
            || !string.Equals(journal.SchedulingGroup, schedulingGroup, StringComparison.Ordinal)
            || !string.Equals(journal.PayloadHash, payloadHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Pipeline handoff journal binding does not match the requested durable write.");
        }
    }

    /// <summary>
    /// Accepts "v1:&lt;unix-seconds&gt;:&lt;nonce&gt;" after trimming, at most 256 characters with
    /// no control characters. The split keeps at most four parts, so "v1:&lt;secs&gt;:a:b:c" yields
    /// a last part "b:c", and only that last part must be non-blank.
    /// </summary>
    private static string NormalizeIdempotencyKey(string? value)
    {
        var normalized = TrimToNull(value);
        if (normalized is null)
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Pipeline execution start requires idempotencyKey.",
                new { idempotencyKey = value });
        }

        if (normalized.Length > 256 || normalized.Any(char.IsControl))
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Pipeline execution idempotencyKey must be at most 256 characters and contain no control characters.",
                new { length = normalized.Length });
        }

        var parts = normalized.Split(':', 4, StringSplitOptions.None);
        if (parts.Length < 3
            || !string.Equals(parts[0], "v1", StringComparison.Ordinal)
            || !long.TryParse(parts[1], out var epochSeconds)
            || string.IsNullOrWhiteSpace(parts[^1]))
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Pipeline execution idempotencyKey must use 'v1:<unix-seconds>:<nonce>'.",
                new { format = "v1:<unix-seconds>:<nonce>" });
        }

        DateTimeOffset createdAt;
        try
        {
            // Seconds outside the range DateTimeOffset supports throw here and are reported as
            // invalid input.
            createdAt = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Pipeline execution idempotencyKey contains an invalid timestamp.",
                null);
        }

        var now = DateTimeOffset.UtcNow;
        // An expired key is a Conflict rather than invalid input: it may be a real earlier key
        // whose record is past retention.
        if (createdAt < now - PipelineExecutionIdempotencyPolicy.Retention)
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.Conflict,
                "Pipeline execution idempotencyKey has expired and cannot be executed again.",
                new { createdAt, retention = PipelineExecutionIdempotencyPolicy.Retention.TotalDays });
        }

        // Keys stamped later than now plus the allowed skew are rejected as invalid input.
        if (createdAt > now + IdempotencyKeyFutureSkew)
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Pipeline execution idempotencyKey timestamp is too far in the future.",
                new { createdAt });
        }

        return normalized;
    }

    /// <summary>
    /// Any change to these request fields yields a different hash, which
    /// ResolveExistingStartReservation reports as a Conflict when the same idempotency key is
    /// reused.
    /// </summary>
    private static string ComputeStartBindingHash(ExtractorPipelineExecutionStartRequest request)
        => Hash(JsonSerializer.Serialize(new
        {
            request.PreviewHash,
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
            request.WorkflowRunId
        }, JsonOptions));

    /// <summary>
    /// The raw key is never stored; only its hash appears in the record key.
    /// </summary>
    private static string CreateIdempotencyRecordKey(string idempotencyKey)
        => "start:" + Hash(idempotencyKey);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Returns null when the operations repository is closed or no reservation exists. An existing
    /// reservation with a different binding hash throws Conflict; otherwise the stored run id and
    /// start context are rebuilt so the earlier run is reused.
    /// </summary>
    private PipelineStartReservation? ResolveExistingStartReservation(string recordKey, string bindingHash)
    {
        var operations = _workspaceServices.Operations;
        var document = operations?.GetDocument("pipeline-execution-starts", recordKey);
        if (document is null)
        {
            return null;
        }

        using var json = JsonDocument.Parse(document.DataJson);
        var root = json.RootElement;
        var storedBindingHash = GetString(root, "bindingHash");
        if (!string.Equals(storedBindingHash, bindingHash, StringComparison.Ordinal))
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.Conflict,
                "Pipeline execution idempotencyKey was already used with different execution semantics.",
                new { recordKey, previousBindingHash = storedBindingHash, bindingHash });
        }

        var runId = GetString(root, "runId")
            ?? throw new PipelineExecutionException(
                PipelineExecutionErrorKind.Conflict,
                "Pipeline execution idempotency reservation is malformed.",
                new { recordKey });
        // Reservations written by ReservePipelineStart store a null certification run id, so this
        // falls back to scanning certification runs for one pointing at this pipeline run.
        var persistedCertificationRunId = GetString(root, "certificationRunId") ?? FindCertificationRunId(runId);

        var destination = JsonSerializer.Deserialize<PipelineExecutionDestination>(root.GetProperty("destination").GetRawText(), JsonOptions)
            ?? throw new PipelineExecutionException(
                PipelineExecutionErrorKind.Conflict,
                "Pipeline execution idempotency reservation destination is malformed.",
                new { recordKey });
        PipelineExecutionTarget? target = null;
        // Target is optional; it is read only when stored as a JSON object.
        if (root.TryGetProperty("target", out var targetElement) && targetElement.ValueKind == JsonValueKind.Object)
        {
            target = JsonSerializer.Deserialize<PipelineExecutionTarget>(targetElement.GetRawText(), JsonOptions);
        }

        // Pipeline id may be null, but a missing extractor id or preview hash marks the
        // reservation as malformed.
        var context = new PipelineStartContext(
            GetString(root, "pipelineId"),
            GetString(root, "extractorId")
                ?? throw new PipelineExecutionException(
                    PipelineExecutionErrorKind.Conflict,
                    "Pipeline execution idempotency reservation extractor is malformed.",
                    null),
            GetString(root, "previewHash")
                ?? throw new PipelineExecutionException(
                    PipelineExecutionErrorKind.Conflict,
                    "Pipeline execution idempotency reservation preview is malformed.",
                    null),
            destination,
            target,
            root.TryGetProperty("workflowRun", out var workflowRunElement) ? ParseWorkflowRunPreview(workflowRunElement) : null,
            root.TryGetProperty("bounds", out var boundsElement) && boundsElement.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<PipelineExecutionBounds>(boundsElement.GetRawText(), JsonOptions)
                : null);

        return new PipelineStartReservation(runId, persistedCertificationRunId, context);
    }

    /// <summary>
    /// Claims the idempotency record with a create-only write, so a second start with the same key
    /// fails with Conflict instead of overwriting it; only after the claim succeeds is a pending
    /// run document written under the run id.
    /// </summary>
    private void ReservePipelineStart(
        string recordKey,
        string idempotencyKey,
        string bindingHash,
        string runId,
        ExtractorPipelineExecutionPreview preview,
        PipelineExecutionTarget target,
        ExtractorPipelineExecutionStartRequest request)
    {
        var operations = _workspaceServices.Operations
            ?? throw new PipelineExecutionException(
                PipelineExecutionErrorKind.InvalidInput,
                "Workspace operations repository is not open.",
                null);
        var now = DateTimeOffset.UtcNow;
        var reservation = new
        {
            schemaVersion = "pipeline-execution-start.v1",
            idempotencyKeyHash = Hash(idempotencyKey),
            bindingHash,
            runId,
            certificationRunId = (string?)null,
            status = "reserved",
            previewHash = preview.PreviewHash,
            preview.PipelineId,
            preview.ExtractorId,
            destination = preview.Destination,
            target,
            workflowRun = preview.WorkflowRun,
            bounds = preview.Bounds,
            requestInputHash = Hash(JsonSerializer.Serialize(new { request.Input, request.Inputs }, JsonOptions)),
            createdAt = now,
            updatedAt = now
        };
        if (!operations.TryCreateDocument("pipeline-execution-starts", recordKey, JsonSerializer.Serialize(reservation, JsonOptions)))
        {
            throw new PipelineExecutionException(
                PipelineExecutionErrorKind.Conflict,
                "Pipeline execution idempotency reservation already exists.",
                new { recordKey });
        }

        // Placeholder summary: nothing written and no workflow run id yet.
        var destinationSummary = new PipelineExecutionDestinationWriteSummary(
            preview.Destination.Kind,
            preview.Destination.Collection,
            Key: null,
            Written: false,
            Error: null,
            DestinationId: preview.Destination.DestinationId,
            QueueName: preview.Destination.QueueName,
            WorkflowName: preview.Destination.WorkflowName,
            WorkflowRunId: null,
            WorkflowStage: preview.Destination.WorkflowStage);
        var pipelineRun = new
        {
            schemaVersion = "pipeline-execution-run.v2",
            runId,
            pipelineId = preview.PipelineId,
            extractorId = preview.ExtractorId,
            statusId = (string?)null,
            previewHash = preview.PreviewHash,
            validationStatus = "pending",
            status = "pending",
            stage = "extracting",
            createdAt = now,
            completedAt = (DateTimeOffset?)null,
            durationMs = 0,
            errorClassification = (int?)null,
            diagnostics = Array.Empty<string>(),
            destination = destinationSummary,
            validation = new PipelineExecutionValidationSummary(false, false, "pending", null),
            evidence = new PipelineExecutionEvidenceSummary(false, false, 0, false, null, null),
            workflowRun = preview.WorkflowRun,
            target = CreateTargetSummary(target, preview.Destination),
            handoff = new PipelineExecutionHandoffSummary("pending", false, false, null, null, null),
            idempotencyRecordKey = recordKey,
            bindingHash,
            updatedAt = now
        };

        // Upsert, not create, because the run id is owned by the reservation just claimed.
        operations.UpsertDocument("pipeline-execution-runs", runId, JsonSerializer.Serialize(pipelineRun, JsonOptions));
    }

    /// <summary>
    /// Rewrites the reservation as "started" with the certification run id; it does nothing when
    /// the operations repository is closed.
    /// </summary>
    private void PersistStartedPipelineReservation(
        string recordKey,
        string bindingHash,
        string runId,
        string? certificationRunId,
        PipelineStartContext context,
        ExtractorPipelineExecutionStartRequest request)
    {
        var operations = _workspaceServices.Operations;
        if (operations is null)
        {
            return;
        }

        var existing = operations.GetDocument("pipeline-execution-starts", recordKey);
        // Keeps the first reservation's creation time so the upsert does not reset it.
        var createdAt = existing?.CreatedAt ?? DateTimeOffset.UtcNow;
        var reservation = new
        {
            schemaVersion = "pipeline-execution-start.v1",
            idempotencyKeyHash = recordKey["start:".Length..],
            bindingHash,
            runId,
            certificationRunId,
            status = "started",
            previewHash = context.PreviewHash,
            context.PipelineId,
            context.ExtractorId,
            destination = context.Destination,
            target = context.Target,
            workflowRun = context.WorkflowRun,
            bounds = context.Bounds,
            requestInputHash = Hash(JsonSerializer.Serialize(new { request.Input, request.Inputs }, JsonOptions)),
            createdAt,
            updatedAt = DateTimeOffset.UtcNow
        };
        operations.UpsertDocument("pipeline-execution-starts", recordKey, JsonSerializer.Serialize(reservation, JsonOptions));
    }

    /// <summary>
    /// Linear scan of all certification runs, page by page, returning the key of the first document
    /// whose pipelineRunId matches; null when none match or the repository is closed.
    /// </summary>
    private string? FindCertificationRunId(string pipelineRunId)
    {
        var operations = _workspaceServices.Operations;
        if (operations is null)
        {
            return null;
        }

        var total = operations.CountDocuments("extractor-certification-runs");
        for (var skip = 0; skip < total; skip += MaxTake)
        {
            foreach (var document in operations.ListDocuments("extractor-certification-runs", skip, MaxTake, "updatedAt", false))
            {
                using var json = JsonDocument.Parse(document.DataJson);
                if (string.Equals(GetString(json.RootElement, "pipelineRunId"), pipelineRunId, StringComparison.Ordinal))
                {
                    return document.Key;
                }
            }
        }

        return null;
    }
}
