/*
 * Supports a pipeline execution service that hands extracted items to a queue and reports on runs.
 * It records in a stored run document which workflow run received the handoff. For each mapped
 * JSON item it derives a key, from a template or from a ranked list of field paths, and builds
 * bounded ledger metadata. It hashes preview settings and inputs with SHA-256 over serialized JSON
 * and maps certification run states to pipeline statuses. Stored run and result documents from the
 * operations repository are parsed back into summary records, with fixed defaults for absent
 * fields.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// Records the workflow run that took the queue handoff in the stored run document for
    /// live.RunId. It reads the current JSON, overwrites workflowRunId, workflowRun and updatedAt,
    /// and upserts the whole document again, so every other stored field is kept. It throws if the
    /// repository is not open, the run document is absent, or the stored JSON is null.
    /// </summary>
    private void PersistWorkflowRunOwnership(LiveRun live, WorkflowRun workflowRun)
    {
        var operations = _workspaceServices.Operations ??
            throw new InvalidOperationException("Workspace operations repository is not open.");
        var stored = operations.GetDocument(
            "pipeline-execution-runs",
            live.RunId) ?? throw new InvalidOperationException(
                $"Pipeline execution run '{live.RunId}' was not found.");
        var node = JsonNode.Parse(stored.DataJson)?.AsObject() ??
            throw new InvalidOperationException(
                $"Pipeline execution run '{live.RunId}' is malformed.");
        node["workflowRunId"] = workflowRun.Id;
        // The summary starts from the selection captured on the live run, and only the id comes
        // from workflowRun. A null selection is stored as JSON null.
        node["workflowRun"] = JsonSerializer.SerializeToNode(
            CreateExecutedWorkflowRunSummary(live.WorkflowRun, workflowRun.Id),
            JsonOptions);
        node["updatedAt"] = DateTimeOffset.UtcNow;
        operations.UpsertDocument(
            "pipeline-execution-runs",
            live.RunId,
            node.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Turns the workflow-run selection made at preview time into a record of the run actually
    /// used: it stamps in the id and marks the run as existing, running and compatible. The reason
    /// text depends only on whether the strategy is "isolated". A null selection or a blank id
    /// returns the selection unchanged.
    /// </summary>
    private static PipelineExecutionWorkflowRunPreview? CreateExecutedWorkflowRunSummary(
        PipelineExecutionWorkflowRunPreview? selection,
        string workflowRunId)
    {
        var id = TrimToNull(workflowRunId);
        if (selection is null || id is null) return selection;
        return selection with
        {
            WorkflowRunId = id,
            Exists = true,
            Status = "running",
            Compatible = true,
            Reason = selection.Strategy == "isolated"
                ? "A new isolated workflow run was created for queue handoff."
                : "The exact running workflow run was used for queue handoff."
        };
    }
    /// <summary>
    /// A non-blank template always decides, even when it renders to null, so the candidate paths
    /// are never a fallback for a failed template. Otherwise the first candidate path with a
    /// non-blank string, number or boolean value gives the key, trimmed. Example: with no ItemKey
    /// or DedupeStrategy and the item {"id": 7}, "url" through "href" miss, and "id" yields "7".
    /// </summary>
    private static string? ResolveItemKey(JsonElement item, PipelineExecutionTarget target)
    {
        if (!string.IsNullOrWhiteSpace(target.ItemKeyTemplate))
            return RenderItemKeyTemplate(item, target.ItemKeyTemplate);
        foreach (var candidate in CreateItemKeyCandidates(target))
        {
            var value = ReadStringPath(item, candidate);
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    /// <summary>
    /// Builds the metadata JSON stored with a ledger item: provenance ids, the whole mapped item as
    /// queuePayload, and queue settings of priority 1, at most 3 retries and the scheduling group.
    /// </summary>
    private static string BuildLedgerItemMetadataJson(
        LiveRun live,
        string queueName,
        string schedulingGroup,
        JsonElement mappedItem)
    {
        var metadata = new JsonObject
        {
            ["source"] = "pipeline.execution",
            ["pipelineRunId"] = live.RunId,
            ["pipelineId"] = live.PipelineId,
            ["extractorId"] = live.ExtractorId,
            ["certificationRunId"] = live.CertificationRunId,
            ["destinationId"] = live.Destination.DestinationId,
            ["queueName"] = queueName,
            ["queuePayload"] = JsonNode.Parse(mappedItem.GetRawText()),
            ["queue"] = new JsonObject
            {
                ["priority"] = 1,
                ["maxRetries"] = 3,
                ["group"] = schedulingGroup
            }
        };
        // Only object items can add top-level fields. The ContainsKey check keeps a payload field
        // from overwriting a provenance key such as pipelineRunId or queueName when the names
        // match.
        if (mappedItem.ValueKind == JsonValueKind.Object)
        {
            foreach (var fieldName in LedgerMetadataPayloadFields)
            {
                if (!metadata.ContainsKey(fieldName) &&
                    mappedItem.TryGetProperty(fieldName, out var value))
                    AddBoundedScalarMetadata(metadata, fieldName, value);
            }
        }
        return metadata.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Copies a payload value into the metadata only when it is a scalar. Strings are trimmed and
    /// cut to MaxLedgerMetadataStringLength characters. Blank strings, nulls, objects and arrays
    /// are skipped, so the field stays absent.
    /// </summary>
    private static void AddBoundedScalarMetadata(
        JsonObject metadata,
        string field,
        JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = TrimToNull(value.GetString());
                if (text is not null) metadata[field] = text.Length <= MaxLedgerMetadataStringLength
                    ? text
                    : text[..MaxLedgerMetadataStringLength];
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers and booleans are re-parsed from their raw text, so the stored form
                // matches the source JSON exactly.
                metadata[field] = JsonNode.Parse(value.GetRawText());
                break;
        }
    }

    /// <summary>
    /// The order of the list is the lookup priority: the explicit ItemKey, then DedupeStrategy,
    /// then common URL and identifier field names. Each source may hold several paths separated by
    /// '|'.
    /// </summary>
    private static IReadOnlyList<string> CreateItemKeyCandidates(PipelineExecutionTarget target)
    {
        var candidates = new List<string>();
        AddCandidate(candidates, target.ItemKey);
        AddCandidate(candidates, target.DedupeStrategy);
        foreach (var field in new[] { "url", "canonicalUrl", "jobUrl", "link", "href", "id", "key" })
            AddCandidate(candidates, field);
        return candidates;
    }

    /// <summary>
    /// Example: "$.item.url | id" splits into "$.item.url" and "id", which normalize to "url" and
    /// "id". A path already in the list, compared case-insensitively, is not added again. An entry
    /// that normalizes to empty, such as "$." alone, is skipped.
    /// </summary>
    private static void AddCandidate(List<string> candidates, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var entry in value.Split(
            '|',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var normalized = NormalizeMappedItemPath(entry);
            if (normalized.Length > 0 && !candidates.Contains(
                normalized,
                StringComparer.OrdinalIgnoreCase)) candidates.Add(normalized);
        }
    }

    /// <summary>
    /// Replaces each ${path} in the template with the trimmed value found at that path in the item.
    /// Returns null when a placeholder is unterminated, has an empty path, or resolves to a missing
    /// or blank value. It also returns null when the template holds no placeholder, so plain
    /// literal text never becomes a key. Example: "job-${id}" on {"id":42} gives "job-42".
    /// </summary>
    private static string? RenderItemKeyTemplate(JsonElement item, string template)
    {
        var source = TrimToNull(template);
        if (source is null) return null;
        var builder = new StringBuilder();
        var cursor = 0;
        var renderedPlaceholder = false;
        while (cursor < source.Length)
        {
            // Text outside placeholders is copied verbatim, including any stray '}'.
            var start = source.IndexOf("${", cursor, StringComparison.Ordinal);
            if (start < 0)
            {
                builder.Append(source, cursor, source.Length - cursor);
                break;
            }

            builder.Append(source, cursor, start - cursor);
            // The first '}' after "${" closes the placeholder, so a path cannot contain '}'.
            var end = source.IndexOf('}', start + 2);
            if (end < 0) return null;
            var path = NormalizeMappedItemPath(source[(start + 2)..end]);
            if (path.Length == 0) return null;
            var value = ReadStringPath(item, path);
            if (string.IsNullOrWhiteSpace(value)) return null;
            builder.Append(value.Trim());
            renderedPlaceholder = true;
            cursor = end + 1;
        }

        // The rendered text is trimmed, and blank output gives null.
        return renderedPlaceholder ? TrimToNull(builder.ToString()) : null;
    }

    /// <summary>
    /// Strips one leading root marker ("$." or "$" followed by dots), then at most one wrapper
    /// prefix: mapped., item. or payload., matched case-insensitively. Example: "$.payload.meta.id"
    /// becomes "meta.id", while "item.payload.id" becomes "payload.id" because only the first
    /// matching prefix is removed.
    /// </summary>
    private static string NormalizeMappedItemPath(string path)
    {
        var value = path.Trim();
        if (value.StartsWith("$.", StringComparison.Ordinal)) value = value[2..];
        else if (value.StartsWith('$')) value = value[1..].TrimStart('.');
        foreach (var prefix in new[] { "mapped.", "item.", "payload." })
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = value[prefix.Length..];
                break;
            }
        }
        return value.Trim();
    }

    /// <summary>
    /// Follows a dot-separated path through nested objects only. Arrays cannot be indexed, and a
    /// missing property or a non-object step gives null. Property names are matched
    /// case-sensitively. A string leaf is returned trimmed, with blank as null, and numbers and
    /// booleans are returned as their text. JSON null, objects and arrays give null. An empty path
    /// returns the item itself when it is a scalar.
    /// </summary>
    private static string? ReadStringPath(JsonElement item, string path)
    {
        var current = item;
        foreach (var part in path.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current)) return null;
        }

        return current.ValueKind switch
        {
            JsonValueKind.String => TrimToNull(current.GetString()),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => current.ToString(),
            _ => null
        };
    }

    /// <summary>
    /// Keeps at most 100 summaries, and any summary after the hundredth is dropped without error.
    /// </summary>
    private static void AddSummary(List<PipelineExecutionItemSummary> summaries, PipelineExecutionItemSummary summary)
    {
        if (summaries.Count < 100) summaries.Add(summary);
    }

    /// <summary>
    /// Returns a lowercase hex SHA-256 of a JSON projection of the preview and of the request
    /// options listed below. Any change in these fields changes the hash, and fields not listed
    /// here do not affect it. Extractor diagnostics are flattened to "severity:field:message"
    /// strings, in their existing order.
    /// </summary>
    private static string ComputePreviewHash(ExtractorPipelineExecutionPreview preview, ExtractorPipelineExecutionPreviewRequest request)
    {
        var extractor = preview.Extractor is null ? null : new
        {
            preview.Extractor.ExtractorId,
            preview.Extractor.ImplementationPath,
            preview.Extractor.ImplementationExport,
            preview.Extractor.ContractReady,
            preview.Extractor.CanonicalResultEnvelope,
            preview.Extractor.Runnable,
            Diagnostics = preview.Extractor.Diagnostics.Select(issue => $"{issue.Severity}:{issue.Field}:{issue.Message}").ToArray()
        };
        // The order of members in this anonymous object fixes the serialized order. Reordering
        // them changes every hash even for identical data, and JsonOptions also shapes the text
        // that is hashed.
        var canonical = JsonSerializer.Serialize(new
        {
            preview.PipelineId,
            preview.ExtractorId,
            preview.ExecutionReady,
            preview.Destination,
            preview.Queue,
            preview.Bounds,
            preview.WorkflowRun,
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
            request.WorkflowRunId,
            Extractor = extractor
        }, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes the extractor id together with the input JSON, so the same input for the same
    /// extractor id, compared case-sensitively, gives the same signature. A null input is
    /// serialized as null. Clone detaches the element from the JsonDocument it came from.
    /// </summary>
    private static string CreateInputSignature(string extractorId, JsonElement? input)
    {
        var canonical = JsonSerializer.Serialize(new
        {
            ExtractorId = extractorId,
            Input = input?.Clone()
        }, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the value of the first listed property that yields a non-null string, so names go in
    /// priority order. A null root gives null.
    /// </summary>
    private static string? ReadString(JsonElement? root, params string[] names)
    {
        if (root is null) return null;
        foreach (var name in names)
        {
            var value = GetString(root.Value, name);
            if (value is not null) return value;
        }
        return null;
    }

    /// <summary>
    /// Writes the evidence summary, counts and diagnostics into one JSON string. Severities are
    /// stored as lowercase enum names rather than numbers.
    /// </summary>
    private static string CreatePipelineStatSummaryJson(
        JsonElement? evidenceSummary,
        IReadOnlyList<ExtractorCertificationDiagnostic> diagnostics,
        PipelineExecutionCounts counts)
    {
        return JsonSerializer.Serialize(new
        {
            EvidenceSummary = evidenceSummary,
            Counts = counts,
            Diagnostics = diagnostics.Select(issue => new
            {
                Severity = issue.Severity.ToString().ToLowerInvariant(),
                issue.Message,
                issue.Field
            }).ToArray()
        }, JsonOptions);
    }
    /// <summary>
    /// Matches extractor ids case-insensitively, and gives null when the run has no item for the
    /// extractor.
    /// </summary>
    private static ExtractorCertificationRunItemStatus? GetRunItem(ExtractorCertificationRunStatusResult status, string extractorId) =>
        status.Items.FirstOrDefault(item => string.Equals(item.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The key has the form "&lt;certificationRunId&gt;:&lt;extractorId&gt;". The nullable overload
    /// returns null when either part is blank, instead of a partial key such as ":x".
    /// </summary>
    private static string CreateCertificationResultKey(LiveRun live) =>
        $"{live.CertificationRunId}:{live.ExtractorId}";
    private static string? CreateCertificationResultKey(string? certificationRunId, string? extractorId) =>
        string.IsNullOrWhiteSpace(certificationRunId) || string.IsNullOrWhiteSpace(extractorId)
            ? null
            : $"{certificationRunId}:{extractorId}";

    /// <summary>
    /// Maps a certification run and its item to a pipeline status. A non-terminal state gives
    /// "running" whatever the item says, and cancellation of the run or item comes next. A
    /// "qualified" item with zero items counts as "empty". Unknown statuses and a missing item give
    /// "failed". Example: state "completed" with item status "timeout" gives "inconclusive".
    /// </summary>
    private static string Classify(ExtractorCertificationRunStatusResult status, ExtractorCertificationRunItemStatus? item)
    {
        if (!IsTerminal(status.State)) return "running";
        if (status.CancellationRequested || item?.Status == "cancelled") return "cancelled";
        return item?.Status switch
        {
            "qualified" when item.ItemCount == 0 => "empty",
            "qualified" => "succeeded",
            "qualified_empty" => "empty",
            "inconclusive" or "timeout" => "inconclusive",
            _ => "failed"
        };
    }

    /// <summary>
    /// Only these three exact, case-sensitive values count as terminal.
    /// </summary>
    private static bool IsTerminal(string state) => state is "completed" or "failed" or "cancelled";

    /// <summary>
    /// Returns null when the document is absent. The root is cloned because the JsonDocument is
    /// disposed on return, and elements tied to it could no longer be read.
    /// </summary>
    private static JsonElement? ReadJsonDocument(IOperationsRepository operations, string collection, string key)
    {
        var document = operations.GetDocument(collection, key);
        if (document is null) return null;
        using var doc = JsonDocument.Parse(document.DataJson);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Rebuilds a result summary from stored JSON and fills the gaps. resultId falls back to the
    /// document key, status to "inconclusive", and a certification result key that was not stored
    /// is rebuilt from the run and extractor ids. hasMoreItems is true only when stored as true.
    /// The creation time comes from the document record, not from the JSON.
    /// </summary>
    private static PipelineExecutionResultSummary ParseResultDocument(OperationDocument document)
    {
        using var doc = JsonDocument.Parse(document.DataJson);
        var root = doc.RootElement;
        return new PipelineExecutionResultSummary(
            GetString(root, "resultId") ?? document.Key,
            GetString(root, "runId") ?? string.Empty,
            GetString(root, "pipelineId"),
            GetString(root, "extractorId") ?? string.Empty,
            GetString(root, "status") ?? "inconclusive",
            GetString(root, "certificationStatus"),
            GetString(root, "healthState"),
            GetInt(root, "itemCount"),
            document.CreatedAt,
            GetDate(root, "finishedAt"),
            ParseEvidence(GetElement(root, "evidence")),
            ParseValidation(GetElement(root, "validation")),
            ParseDestinationWrite(GetElement(root, "destination")),
            ParseError(GetElement(root, "error")),
            ParseDiagnostics(GetElement(root, "diagnostics")),
            ParseCounts(GetElement(root, "counts")),
            ParseItemSummaries(GetElement(root, "items")),
            GetBool(root, "hasMoreItems") == true,
            GetString(root, "workflowRunId"),
            GetString(root, "certificationRunId"),
            GetString(root, "certificationResultKey") ??
                CreateCertificationResultKey(GetString(root, "certificationRunId"), GetString(root, "extractorId")),
            ParseCertificationProvenance(GetElement(root, "certificationProvenance"), root),
            ParseWorkflowRunPreview(GetElement(root, "workflowRun")),
            ParseHandoff(GetElement(root, "handoff")),
            ParseLifecycle(GetElement(root, "lifecycle")));
    }

    /// <summary>
    /// Rebuilds a run status from stored JSON. runId falls back to the document key, state to
    /// "unknown", startedAt to the document's creation time, the duration to 0 and phase to
    /// "extracting". Diagnostics are always returned empty. The primary result id is resultId, or
    /// else the first entry of resultIds.
    /// </summary>
    private static ExtractorPipelineExecutionStatusResult ParseStatusDocument(OperationDocument document)
    {
        using var doc = JsonDocument.Parse(document.DataJson);
        var root = doc.RootElement;
        return new ExtractorPipelineExecutionStatusResult(
            GetString(root, "runId") ?? document.Key,
            GetString(root, "pipelineId"),
            GetString(root, "extractorId") ?? string.Empty,
            GetString(root, "certificationRunId"),
            GetString(root, "state") ?? "unknown",
            GetString(root, "status") ?? "inconclusive",
            GetDate(root, "startedAt") ?? document.CreatedAt,
            GetDate(root, "finishedAt"),
            GetLong(root, "durationMs") ?? 0,
            GetInt(root, "itemCount"),
            ParseEvidence(GetElement(root, "evidence")),
            ParseValidation(GetElement(root, "validation")),
            ParseDestinationWrite(GetElement(root, "destination")),
            ParseError(GetElement(root, "error")),
            GetStringArray(root, "resultIds"),
            Array.Empty<ExtractorCertificationDiagnostic>(),
            ParseCounts(GetElement(root, "counts")),
            ParseItemSummaries(GetElement(root, "items")),
            GetBool(root, "hasMoreItems") == true,
            GetString(root, "workflowRunId"),
            GetString(root, "resultId") ?? GetStringArray(root, "resultIds").FirstOrDefault(),
            ParseExecutionTarget(GetElement(root, "executionTarget")),
            GetString(root, "certificationResultKey") ??
                CreateCertificationResultKey(GetString(root, "certificationRunId"), GetString(root, "extractorId")),
            ParseCertificationProvenance(GetElement(root, "certificationProvenance"), root),
            ParseWorkflowRunPreview(GetElement(root, "workflowRun")),
            GetString(root, "phase") ?? "extracting",
            ParseHandoff(GetElement(root, "handoff")),
            ParseLifecycle(GetElement(root, "lifecycle")));
    }

    /// <summary>
    /// A missing or non-object handoff gives null. Its flags are true only when stored as true.
    /// </summary>
    private static PipelineExecutionHandoffSummary? ParseHandoff(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object) return null;
        var value = element.Value;
        return new PipelineExecutionHandoffSummary(
            GetString(value, "status") ?? "inconclusive",
            GetBool(value, "complete") == true,
            GetBool(value, "requiresReconciliation") == true,
            GetDate(value, "finishedAt"),
            ParseCounts(GetElement(value, "counts")),
            GetString(value, "reason"));
    }

    /// <summary>
    /// A missing lifecycle gives null. In a stored one, absent ownership and state default to
    /// "external", counts to 0, dependencyState to "not_checked", and updatedAt to
    /// DateTimeOffset.MinValue.
    /// </summary>
    private static PipelineWorkflowLifecycleSummary? ParseLifecycle(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object) return null;
        var value = element.Value;
        return new PipelineWorkflowLifecycleSummary(
            GetString(value, "ownership") ?? "external",
            GetBool(value, "pipelineOwned") == true,
            GetString(value, "workflowName"),
            GetString(value, "workflowRunId"),
            GetString(value, "state") ?? "external",
            GetString(value, "outcome"),
            GetBool(value, "terminal") == true,
            GetBool(value, "policyAvailable") == true,
            GetBool(value, "paused") == true,
            GetInt(value, "totalItems") ?? 0,
            GetInt(value, "activeItems") ?? 0,
            GetInt(value, "successfulItems") ?? 0,
            GetInt(value, "failedItems") ?? 0,
            GetInt(value, "queuedItems") ?? 0,
            GetInt(value, "runningItems") ?? 0,
            GetInt(value, "retryReadyItems") ?? 0,
            ParseStageStateCounts(GetElement(value, "stageStateCounts")),
            GetString(value, "dependencyState") ?? "not_checked",
            GetString(value, "reason"),
            GetDate(value, "updatedAt") ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Non-object entries are skipped rather than failing the parse. Absent names become empty
    /// strings and absent counts become 0.
    /// </summary>
    private static IReadOnlyList<WorkflowStageStateCount> ParseStageStateCounts(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Array) return Array.Empty<WorkflowStageStateCount>();
        return element.Value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => new WorkflowStageStateCount(
                GetString(item, "stage") ?? string.Empty,
                GetString(item, "state") ?? string.Empty,
                GetInt(item, "count") ?? 0,
                GetInt(item, "problemCount") ?? 0)).ToArray();
    }

    /// <summary>
    /// Evidence is never null: a missing block yields a summary with no evidence and zero samples.
    /// </summary>
    private static PipelineExecutionEvidenceSummary ParseEvidence(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
            return new PipelineExecutionEvidenceSummary(false, false, 0, false, null, null);
        var value = element.Value;
        return new PipelineExecutionEvidenceSummary(
            GetBool(value, "hasEvidence") == true,
            GetBool(value, "emptyResultHasEvidence") == true,
            GetInt(value, "sampleCount") ?? 0,
            GetBool(value, "samplesTruncated") == true,
            GetElement(value, "evidenceSummary"),
            GetElement(value, "inputSummary"));
    }

    /// <summary>
    /// A missing validation block counts as inconclusive, with both validity flags false and a
    /// reason that says the summary is missing.
    /// </summary>
    private static PipelineExecutionValidationSummary ParseValidation(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
            return new PipelineExecutionValidationSummary(false, false, "inconclusive", "Validation summary is missing.");
        var value = element.Value;
        return new PipelineExecutionValidationSummary(
            GetBool(value, "envelopeValid") == true,
            GetBool(value, "contractValid") == true,
            GetString(value, "classification") ?? "inconclusive",
            GetString(value, "reason"));
    }

    /// <summary>
    /// exists is passed through without a default, while createsNew and compatible default to
    /// false. strategy defaults to "unselected" and ownership to "external".
    /// </summary>
    private static PipelineExecutionWorkflowRunPreview? ParseWorkflowRunPreview(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object) return null;
        var value = element.Value;
        return new PipelineExecutionWorkflowRunPreview(
            GetString(value, "strategy") ?? "unselected",
            GetString(value, "workflowName"),
            GetString(value, "workflowRunId"),
            GetBool(value, "createsNew") == true,
            GetBool(value, "exists"),
            GetString(value, "status"),
            GetBool(value, "compatible") == true,
            GetString(value, "reason"),
            GetString(value, "ownership") ?? "external");
    }

    /// <summary>
    /// A missing destination block yields a not-written summary for the default store kind and the
    /// "pipeline-execution-results" collection, with an error message and no key.
    /// </summary>
    private static PipelineExecutionDestinationWriteSummary ParseDestinationWrite(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
            return new PipelineExecutionDestinationWriteSummary(
                DestinationStore, "pipeline-execution-results", null, false,
                "Destination write summary is missing.", null, null, null, null, null);
        var value = element.Value;
        return new PipelineExecutionDestinationWriteSummary(
            GetString(value, "kind") ?? DestinationStore,
            GetString(value, "collection") ?? "pipeline-execution-results",
            GetString(value, "key"),
            GetBool(value, "written") == true,
            GetString(value, "error"),
            GetString(value, "destinationId"),
            GetString(value, "queueName"),
            GetString(value, "workflowName"),
            GetString(value, "workflowRunId"),
            GetString(value, "workflowStage"));
    }

    /// <summary>
    /// A missing target gives null. Only workflowStageSource has a default, "unavailable".
    /// </summary>
    private static PipelineExecutionTargetSummary? ParseExecutionTarget(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object) return null;
        var value = element.Value;
        return new PipelineExecutionTargetSummary(
            GetString(value, "destinationId"),
            GetString(value, "mutationKind"),
            GetString(value, "queueName"),
            GetString(value, "workflowName"),
            GetString(value, "workflowStage"),
            GetString(value, "workflowStageSource") ?? "unavailable",
            GetString(value, "target"),
            GetString(value, "itemKey"),
            GetString(value, "itemKeyTemplate"));
    }
}
