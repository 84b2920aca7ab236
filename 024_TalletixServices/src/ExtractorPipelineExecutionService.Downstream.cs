/*
 * Turns loosely typed JSON payloads into pipeline execution summaries, counts, item lists, errors,
 * diagnostics and certification provenance. A family of tolerant getters does the reading: they
 * return null, zero or empty instead of throwing when a property is missing or has the wrong type.
 * The file also drives downstream execution. PreviewDownstream checks the run's lifecycle and
 * queues, collects every blocker and warning, and stamps the result with a hash. StartDownstream
 * requires confirm=true, a preview hash that still matches and a fresh idempotency reservation
 * before it writes a status and starts a coordinator, all under _startSync. GetDownstreamStatus
 * reads the stored status back and swaps in the current lifecycle.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// The payload is element when it is a JSON object, and fallbackRoot otherwise. Only the exact
    /// ordinal text "standaloneCertification" (after GetString trims it) selects the standalone
    /// kind. Missing or any other value counts as a pipeline execution, which gives recordKind
    /// "pipeline" and never makes the record eligible.
    /// </summary>
    private static ExtractorCertificationProvenance ParseCertificationProvenance(JsonElement? element, JsonElement fallbackRoot)
    {
        var payload = element is { ValueKind: JsonValueKind.Object } value ? value : fallbackRoot;
        var sourceKind = string.Equals(GetString(payload, "sourceKind"), "standaloneCertification", StringComparison.Ordinal)
            ? "standaloneCertification"
            : "pipelineExecution";
        var recordKind = string.Equals(sourceKind, "pipelineExecution", StringComparison.Ordinal)
            ? "pipeline"
            : "extractor";
        // GetBool returns null for an absent or non-boolean property, so `!= false` treats those
        // as eligible. Only an explicit false opts a standalone certification out of the
        // extractor-latest rollup.
        var eligible = string.Equals(sourceKind, "standaloneCertification", StringComparison.Ordinal)
                       && GetBool(payload, "eligibleForExtractorLatest") != false;

        // When the payload has no latestRollupReason, the reason is derived from eligibility. For
        // example, a pipeline execution payload with no reason gets
        // "pipeline_execution_evidence_excluded_from_standalone_extractor_latest". When element
        // was not an object, payload and fallbackRoot are the same root, so the run id and
        // pipeline id fallbacks read that same object again.
        return new ExtractorCertificationProvenance(
            sourceKind,
            recordKind,
            PipelineRunId: GetString(payload, "pipelineRunId") ?? GetString(fallbackRoot, "runId"),
            PipelineId: GetString(payload, "pipelineId") ?? GetString(fallbackRoot, "pipelineId"),
            PipelineStageId: GetString(payload, "pipelineStageId"),
            EligibleForExtractorLatest: eligible,
            LatestRollupReason: GetString(payload, "latestRollupReason")
                ?? (eligible
                    ? "standalone_certification_updates_extractor_latest"
                    : "pipeline_execution_evidence_excluded_from_standalone_extractor_latest"));
    }

    /// <summary>
    /// Returns null only when there is no counts object at all. A present object with missing,
    /// non-numeric or out-of-Int32-range entries yields 0 for each of them, so an empty object
    /// becomes all zeros rather than null.
    /// </summary>
    private static PipelineExecutionCounts? ParseCounts(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object })
        {
            return null;
        }
        var value = element.Value;
        return new PipelineExecutionCounts(
            GetInt(value, "extracted") ?? 0,
            GetInt(value, "valid") ?? 0,
            GetInt(value, "mapped") ?? 0,
            GetInt(value, "enqueued") ?? 0,
            GetInt(value, "ledgerLinked") ?? 0,
            GetInt(value, "duplicatesSkipped") ?? 0,
            GetInt(value, "validationRejected") ?? 0,
            GetInt(value, "mapperFailed") ?? 0,
            GetInt(value, "queueFailed") ?? 0,
            GetInt(value, "ledgerFailed") ?? 0);
    }

    /// <summary>
    /// Anything that is not an array gives an empty list. Non-object entries are dropped silently,
    /// and an item without a status is reported as "unknown" while its other fields may stay null.
    /// </summary>
    private static IReadOnlyList<PipelineExecutionItemSummary> ParseItemSummaries(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Array })
        {
            return Array.Empty<PipelineExecutionItemSummary>();
        }
        return element.Value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => new PipelineExecutionItemSummary(
                GetString(item, "itemKey"),
                GetString(item, "queueName"),
                GetString(item, "ledgerItemId"),
                GetString(item, "status") ?? "unknown",
                GetString(item, "reason")))
            .ToArray();
    }

    /// <summary>
    /// Undefined and JSON null both mean no error. An object supplies class and message. Any other
    /// kind, such as a bare string "boom", becomes a summary with no class and the element's text
    /// as message, so (null, "boom").
    /// </summary>
    private static PipelineExecutionErrorSummary? ParseError(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        return element.Value.ValueKind == JsonValueKind.Object
            ? new PipelineExecutionErrorSummary(GetString(element.Value, "class"), GetString(element.Value, "message"))
            : new PipelineExecutionErrorSummary(null, element.Value.ToString());
    }

    /// <summary>
    /// Non-object entries are skipped. A diagnostic without a message gets an empty string, so
    /// consumers never see a null message, while the location fields may stay null.
    /// </summary>
    private static IReadOnlyList<ExtractorCertificationDiagnostic> ParseDiagnostics(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Array })
        {
            return Array.Empty<ExtractorCertificationDiagnostic>();
        }
        var diagnostics = new List<ExtractorCertificationDiagnostic>();
        foreach (var item in element.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            diagnostics.Add(new ExtractorCertificationDiagnostic(
                ParseSeverity(GetString(item, "severity")),
                GetString(item, "message") ?? string.Empty,
                GetString(item, "extractorId"),
                GetString(item, "runId"),
                GetString(item, "recordKey"),
                GetString(item, "collection"),
                GetString(item, "field")));
        }
        return diagnostics;
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "ERROR" maps to Error. Null, blank
    /// or unknown values such as "fatal" fall back to Info and are not rejected.
    /// </summary>
    private static ExtractorCertificationDiagnosticSeverity ParseSeverity(string? value) =>
        value?.ToLowerInvariant() switch
        {
            "error" => ExtractorCertificationDiagnosticSeverity.Error,
            "warning" => ExtractorCertificationDiagnosticSeverity.Warning,
            _ => ExtractorCertificationDiagnosticSeverity.Info
        };

    /// <summary>
    /// Each filter applies only when it is non-blank, and all filters are compared ordinal and
    /// case-insensitive. When every filter is blank, every item matches. When a filter is set, an
    /// item whose field is null never matches it.
    /// </summary>
    private static bool Matches(PipelineExecutionResultSummary item, PipelineExecutionListResultsRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.RunId) && !string.Equals(item.RunId, request.RunId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(request.PipelineId) && !string.Equals(item.PipelineId, request.PipelineId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(request.ExtractorId) && !string.Equals(item.ExtractorId, request.ExtractorId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return string.IsNullOrWhiteSpace(request.Status) || string.Equals(item.Status, request.Status, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An object counts as truncated only through its own top-level "truncated": true. Arrays are
    /// searched element by element, and recursion goes into nested arrays but not into an object's
    /// other properties.
    /// </summary>
    private static bool PayloadContainsTruncation(JsonElement? element)
    {
        if (element is null)
        {
            return false;
        }
        if (element.Value.ValueKind == JsonValueKind.Object && GetBool(element.Value, "truncated") == true)
        {
            return true;
        }
        return element.Value.ValueKind == JsonValueKind.Array && element.Value.EnumerateArray().Any(item => PayloadContainsTruncation(item));
    }

    /// <summary>
    /// A null root passes straight through as null, so lookups can be chained on optional sections
    /// without checks.
    /// </summary>
    private static JsonElement? GetElement(JsonElement? root, string name) => root is null ? null : GetElement(root.Value, name);

    /// <summary>
    /// JSON null and undefined are treated as absent. The match is cloned so the returned element
    /// stays valid after the JsonDocument it came from is disposed.
    /// </summary>
    private static JsonElement? GetElement(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
            ? value.Clone()
            : null;

    /// <summary>
    /// Strings are trimmed, and blank strings become null. Numbers and booleans come back as their
    /// element text, for example 42 becomes "42", so numeric ids can be read as strings. Objects
    /// and arrays give null.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            return TrimToNull(value.GetString());
        }
        return value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
            ? value.ToString()
            : null;
    }

    /// <summary>
    /// Names take priority over sources: for each name, first is tried before second. With names
    /// ("a", "b"), second.a therefore wins over first.b. A null source is skipped.
    /// </summary>
    private static string? GetStringAny(JsonElement? first, JsonElement? second, params string[] names)
    {
        foreach (var name in names)
        {
            if (first is not null)
            {
                var result = GetString(first.Value, name);
                if (result is not null)
                {
                    return result;
                }
            }
            if (second is not null)
            {
                var result = GetString(second.Value, name);
                if (result is not null)
                {
                    return result;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON numbers that fit Int32 succeed. A quoted "5", a fraction such as 1.5 or 3000000000
    /// gives null, which ParseCounts then records as 0.
    /// </summary>
    private static int? GetInt(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var result)
            ? result
            : null;

    /// <summary>
    /// Same rules as GetInt but with the Int64 range. String-encoded numbers are not converted.
    /// </summary>
    private static long? GetLong(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var result)
            ? result
            : null;

    /// <summary>
    /// Only true and false tokens count. The string "true" or the number 1 gives null, which
    /// callers such as ParseCertificationProvenance treat as not stated.
    /// </summary>
    private static bool? GetBool(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// The first name that holds a boolean decides, even when that boolean is false. Later names
    /// are consulted only when earlier ones are absent or not booleans.
    /// </summary>
    private static bool? GetBoolAny(JsonElement? element, params string[] names)
    {
        if (element is null)
        {
            return null;
        }
        foreach (var name in names)
        {
            var value = GetBool(element.Value, name);
            if (value is not null)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Only string values are parsed, using DateTimeOffset.TryParse with the current culture, so
    /// text without an offset takes the local offset. Unparseable text gives null rather than
    /// throwing.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(value.GetString(), out var result)
            ? result
            : null;

    /// <summary>
    /// Utc values are kept as they are and Local values are converted to UTC. Unspecified values
    /// are assumed to already be UTC and are not shifted, so an Unspecified 10:00 becomes
    /// 10:00+00:00.
    /// </summary>
    private static DateTimeOffset ToUtcDateTimeOffset(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => new DateTimeOffset(value),
        DateTimeKind.Local => new DateTimeOffset(value).ToUniversalTime(),
        _ => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
    };

    /// <summary>
    /// Keeps only non-blank string entries, without trimming them. A missing or non-array property
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Cast<string>()
                .ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// Values are unioned, trimmed and de-duplicated ignoring case, keeping the first spelling
    /// seen, then sorted ignoring case. For example, ["B"," a"] merged with ["A","c"] gives
    /// ["a","B","c"].
    /// </summary>
    private static IReadOnlyList<string> Merge(IReadOnlyList<string> first, IReadOnlyList<string> second) =>
        first
            .Concat(second)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string? TrimToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The run id is validated by RequirePipelineRunId before the status lookup. A run whose status
    /// carries no lifecycle is rejected as InvalidRequest rather than returning null.
    /// </summary>
    public PipelineWorkflowLifecycleSummary GetLifecycle(string runId)
    {
        return GetStatus(RequirePipelineRunId(runId)).Lifecycle
               ?? throw new PipelineExecutionException(
                   PipelineExecutionErrorKind.InvalidRequest,
                   $"Pipeline execution '{runId}' does not own or select a workflow run.",
                   new { runId });
    }

    /// <summary>
    /// MaxItems is clamped to 1..100 and Concurrency to 1..8, so 0 becomes 1 and 500 becomes 100.
    /// Blockers are collected rather than thrown, so one preview reports every reason the run
    /// cannot start.
    /// </summary>
    public PipelineDownstreamPreview PreviewDownstream(PipelineDownstreamPreviewRequest request)
    {
        var runId = RequirePipelineRunId(request.RunId);
        var maxItems = Math.Clamp(request.MaxItems, 1, 100);
        var concurrency = Math.Clamp(request.Concurrency, 1, 8);
        var lifecycle = GetLifecycle(runId);
        var blockers = new List<string>();
        var warnings = new List<string>();

        if (!lifecycle.PipelineOwned)
        {
            blockers.Add("Downstream execution is available only for a pipeline-owned isolated workflow run.");
        }
        if (lifecycle.Terminal)
        {
            blockers.Add($"Workflow run '{lifecycle.WorkflowRunId}' is already terminal ({lifecycle.State}).");
        }
        if (lifecycle.Paused)
        {
            blockers.Add("Pipeline-owned workflow claims are paused; resume before starting downstream execution.");
        }
        // Lifecycle.Reason is preferred when present, so the operator sees the specific
        // reconciliation cause.
        if (lifecycle.State == "reconciliation_required")
        {
            blockers.Add(lifecycle.Reason ?? "Workflow run requires reconciliation before downstream execution.");
        }

        // BuildDownstreamQueueSummaries receives the warnings list and may append to it while
        // summarizing up to maxItems items.
        var queues = BuildDownstreamQueueSummaries(lifecycle, maxItems, warnings);
        // A terminal run already has its own blocker, so an empty queue list adds another blocker
        // only when the run is still live.
        if (queues.Count == 0 && !lifecycle.Terminal)
        {
            blockers.Add("No run-scoped executable queue work was found.");
        }
        foreach (var queue in queues.Where(item => !item.WorkerAvailable))
        {
            blockers.Add(queue.Reason ?? $"Queue '{queue.QueueName}' has no worker definition.");
        }
        // This catches a queue that has eligible ledger work but no pending queue item that could
        // actually execute it.
        foreach (var queue in queues.Where(item => item.PendingQueueItems == 0 && item.EligibleItems > 0))
        {
            blockers.Add(queue.Reason ?? $"Queue '{queue.QueueName}' has ledger work but no matching executable queue item.");
        }

        // Queue reasons can repeat across queues, so blockers and warnings are de-duplicated
        // ignoring case.
        var uniqueBlockers = blockers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var uniqueWarnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var totalPending = queues.Sum(item => item.PendingQueueItems);
        // Ready needs both no blockers and at least one pending item. If queues exist but all have
        // zero pending and zero eligible items, the status is "blocked" with an empty blocker
        // list.
        var ready = uniqueBlockers.Length == 0 && totalPending > 0;
        // The preview is first built with an empty PreviewHash, then hashed and copied with that
        // hash. StartDownstream recomputes it the same way and compares, so any change to the
        // lifecycle, queues or blockers in between makes the stored hash stale.
        var preview = new PipelineDownstreamPreview(
            runId,
            string.Empty,
            ready,
            ready ? "ready" : "blocked",
            lifecycle,
            maxItems,
            concurrency,
            queues,
            new[]
            {
                "queue.dequeue:workflowRunId",
                "workflow-ledger.item.transition:workflowRunId",
                "operations.upsert:pipeline-execution-actions"
            },
            uniqueBlockers,
            uniqueWarnings,
            ready
                ? $"Process at most {maxItems} queue item(s) for exact workflow run '{lifecycle.WorkflowRunId}' with concurrency {concurrency}?"
                : null);
        return preview with { PreviewHash = ComputeDownstreamPreviewHash(preview) };
    }

    public PipelineDownstreamStartResult StartDownstream(PipelineDownstreamStartRequest request)
    {
        // Confirmation is checked before any lookup or reservation, so an unconfirmed call has no
        // side effects.
        if (!request.Confirm)
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Downstream start requires confirm=true.");
        }

        var runId = RequirePipelineRunId(request.RunId);
        var maxItems = Math.Clamp(request.MaxItems, 1, 100);
        var concurrency = Math.Clamp(request.Concurrency, 1, 8);
        var previewHash = TrimToNull(request.PreviewHash)
                          ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Downstream start requires previewHash.");
        var rawIdempotencyKey = NormalizeIdempotencyKey(request.IdempotencyKey);
        // The request hash covers the clamped limits and the preview hash, while the reservation
        // id depends only on the idempotency key. Both go to TryGetDownstreamIdempotency.
        var requestHash = Hash(JsonSerializer.Serialize(new { runId, previewHash, maxItems, concurrency }, JsonOptions));
        var reservationId = "downstream-start:" + Hash(rawIdempotencyKey);

        // Lookup, preview, reservation and coordinator start run as one step for this instance.
        // The TryCreateDocument reservation below is the check that rejects a second creation
        // under the same reservation id.
        lock (_startSync)
        {
            if (TryGetDownstreamIdempotency(reservationId, requestHash) is { } existing)
            {
                var existingStatus = ReadOrRecoverDownstreamStatus(existing);
                // A reused action is restarted only when it is still running or waiting, has not
                // started all requested items, and has no active coordinator here.
                if ((existingStatus.Status == "running" || existingStatus.Status == "waiting")
                    && existingStatus.StartedItems < existingStatus.RequestedItems
                    && !_activeDownstreamActions.ContainsKey(existingStatus.ActionId))
                {
                    // The stored status is reset to running with FinishedAt and Error cleared
                    // before the coordinator restarts, so the persisted record reflects the
                    // resumed state.
                    existingStatus = existingStatus with
                    {
                        Status = "running",
                        FinishedAt = null,
                        Error = null
                    };
                    WriteDownstreamStatus(existingStatus);
                    StartDownstreamCoordinator(existingStatus.ActionId, existing.Concurrency, existingStatus);
                }
                return new PipelineDownstreamStartResult(
                    existingStatus.ActionId,
                    existingStatus.RunId,
                    Created: false,
                    Reused: true,
                    existingStatus.Status,
                    existingStatus.StartedAt,
                    existingStatus.Lifecycle);
            }

            // The preview is recomputed with the clamped values and compared ordinally. A mismatch
            // is StaleSource, so the caller must preview again before starting.
            var preview = PreviewDownstream(new PipelineDownstreamPreviewRequest(runId, maxItems, concurrency));
            if (!string.Equals(preview.PreviewHash, previewHash, StringComparison.Ordinal))
            {
                throw new PipelineExecutionException(
                    PipelineExecutionErrorKind.StaleSource,
                    "Downstream execution previewHash is stale.",
                    new { current = preview.PreviewHash, requested = previewHash });
            }
            if (!preview.Ready)
            {
                throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Downstream execution preview is blocked.", new { preview.Blockers });
            }

            var operations = RequireOperations();
            // The action id is "down-" followed by the first 16 hex characters of a new GUID.
            var actionId = "down-" + Guid.NewGuid().ToString("N")[..16];
            var now = DateTimeOffset.UtcNow;
            // The new status starts as running, with MaxItems as the requested count, zero for the
            // three counters, no item list and no finish time.
            var status = new PipelineDownstreamStatusResult(
                actionId,
                preview.RunId,
                "running",
                preview.MaxItems,
                0,
                0,
                0,
                Array.Empty<string>(),
                now,
                null,
                null,
                preview.Lifecycle);
            var requestModel = new
            {
                schemaVersion = "pipeline-downstream-start.v1",
                requestHash,
                actionId,
                preview.RunId,
                preview.MaxItems,
                preview.Concurrency,
                createdAt = now,
                acceptedAt = now
            };
            // The reservation document is created before any status is written. If it already
            // exists, another start with the same idempotency key got there first, and retrying
            // the identical request takes the reuse path above.
            if (!operations.TryCreateDocument("pipeline-execution-actions", reservationId, JsonSerializer.Serialize(requestModel, JsonOptions)))
            {
                throw new PipelineExecutionException(
                    PipelineExecutionErrorKind.StaleSource,
                    "Downstream idempotency reservation already exists; retry the same request.",
                    new { reservationId });
            }

            // The status is persisted before the coordinator starts, so the coordinator and status
            // readers begin from the stored record.
            WriteDownstreamStatus(status);
            StartDownstreamCoordinator(actionId, preview.Concurrency, status);
            return new PipelineDownstreamStartResult(actionId, preview.RunId, Created: true, Reused: false, status.Status, now, preview.Lifecycle);
        }
    }

    /// <summary>
    /// The status document is read under the "downstream:" key, which is separate from the
    /// "downstream-start:" reservation key. The stored lifecycle is replaced by a live one from
    /// GetLifecycle, which throws if the run no longer has a lifecycle.
    /// </summary>
    public PipelineDownstreamStatusResult GetDownstreamStatus(string actionId)
    {
        var normalized = TrimToNull(actionId)
                         ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.InvalidRequest, "Downstream action id is required.");
        var document = RequireOperations().GetDocument("pipeline-execution-actions", "downstream:" + normalized)
                       ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.NotFound, $"Downstream action '{normalized}' was not found.", new { actionId = normalized });
        var status = JsonSerializer.Deserialize<PipelineDownstreamStatusResult>(document.DataJson, JsonOptions)
                     ?? throw new PipelineExecutionException(PipelineExecutionErrorKind.StaleSource, $"Downstream action '{normalized}' is malformed.");
        var lifecycle = GetLifecycle(status.RunId);
        return status with { Lifecycle = lifecycle };
    }
}
