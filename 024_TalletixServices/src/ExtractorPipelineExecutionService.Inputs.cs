/*
 * Turns a pipeline id and an execution request into a resolved target, a destination decision and
 * a workflow-run choice, collecting problems into caller-owned blocker and warning lists instead
 * of failing at the first one. ResolvePipelineTarget reads preflight results to pick the
 * extractor, validator, mapper and queue stages; ResolveDestination then checks that target
 * against the open repositories or falls back to the operations-history store;
 * ResolveWorkflowRunPreview checks the requested workflow-run strategy. ResolveStartTarget and
 * ResolveWorkflowRun repeat these checks when execution starts and throw instead of collecting
 * blockers, and an isolated run is persisted so it can be reused later. The JSON helpers normalize
 * extractor output into item lists and rebuild it as a bare array or an {"items": [...]} object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public sealed partial class ExtractorPipelineExecutionService : IExtractorPipelineExecutionService
{
    /// <summary>
    /// Returns null only when the pipeline is missing, has no extractor stage, or has several
    /// extractor stages and no extractor id was requested. Every other problem only adds a blocker
    /// and a target is still returned, so callers must check the blocker count before they trust
    /// the result.
    /// </summary>
    private PipelineExecutionTarget? ResolvePipelineTarget(
        string pipelineId,
        string? requestedExtractorId,
        List<string> blockers,
        List<string> warnings)
    {
        var preflight = _preflight.Preflight(pipelineId);
        if (!preflight.Found || preflight.Pipeline is null)
        {
            blockers.Add($"Pipeline '{pipelineId}' was not found.");
            return null;
        }

        // Preflight findings are copied first, so the caller sees them together with the
        // stage-shape problems found below.
        blockers.AddRange(preflight.Blockers);
        warnings.AddRange(preflight.Warnings);

        // Extractor stages come from the pipeline definition's stages, while validator, mapper and
        // queue stages below are read from preflight.Stages.
        var extractorStages = preflight.Pipeline.Stages
            .Where(static stage => string.Equals(stage.Kind, "extractor", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (extractorStages.Length == 0)
        {
            blockers.Add($"Pipeline '{pipelineId}' does not contain an extractor stage.");
            return null;
        }
        // With exactly one extractor stage and no requested id, that stage is used. Once there are
        // two or more, the caller must name one.
        if (extractorStages.Length > 1 && requestedExtractorId is null)
        {
            blockers.Add($"Pipeline '{pipelineId}' contains multiple extractor stages; extractorId is required for this slice.");
            return null;
        }

        string extractorId;
        if (requestedExtractorId is not null)
        {
            // A requested id that matches no extractor stage adds a blocker but is still used as
            // the extractor id, so the returned target carries it.
            if (!extractorStages.Any(stage => string.Equals(stage.ExtractorId, requestedExtractorId, StringComparison.OrdinalIgnoreCase)))
            {
                blockers.Add($"Extractor '{requestedExtractorId}' is not part of pipeline '{pipelineId}'.");
            }

            extractorId = requestedExtractorId;
        }
        else
        {
            extractorId = TrimToNull(extractorStages[0].ExtractorId)!;
        }

        // Having more than one validator or mapper stage is a blocker; in that case the length
        // checks further down leave the gate and mapper null rather than picking one.
        var validatorStages = preflight.Stages.Where(static stage => string.Equals(stage.Kind, "validator", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (validatorStages.Length > 1)
        {
            blockers.Add($"Pipeline '{pipelineId}' contains multiple validation stages; this slice supports at most one.");
        }

        var mapperStages = preflight.Stages.Where(static stage => string.Equals(stage.Kind, "mapper", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (mapperStages.Length > 1)
        {
            blockers.Add($"Pipeline '{pipelineId}' contains multiple mapper stages; this slice supports at most one.");
        }

        // A stage counts as a queue stage if either its own kind or its destination's kind is
        // "queue". A stage matching both is still counted once.
        var queueStages = preflight.Stages.Where(static stage =>
            string.Equals(stage.Kind, "queue", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stage.Destination?.Kind, "queue", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (queueStages.Length == 0)
        {
            blockers.Add($"Pipeline '{pipelineId}' does not contain a queue destination stage.");
        }

        if (queueStages.Length > 1)
        {
            blockers.Add($"Pipeline '{pipelineId}' contains multiple queue destination stages; this slice supports exactly one queue destination.");
        }

        // When several queue stages exist, the first one still supplies the destination fields
        // even though the blocker above prevents execution.
        var queueStage = queueStages.FirstOrDefault();
        var queueDestination = queueStage?.Destination;
        // A stage counted by its kind "queue" can lack a destination. The target is still built,
        // but with a null Destination, which callers treat as unresolved.
        if (queueStage is not null && queueDestination is null)
        {
            blockers.Add($"Queue stage '{queueStage.StageId}' must resolve a destination contract.");
        }

        // Fallback order for the workflow name: the destination's own name, then the pipeline's
        // name, then the workspace's active workflow.
        var workflowName = TrimToNull(queueDestination?.WorkflowName) ?? TrimToNull(preflight.Pipeline.WorkflowName) ?? TrimToNull(_workspaceServices.ActiveWorkflowName);
        var queueName = TrimToNull(queueDestination?.Target);
        // Looks up the worker definition by queue name, ignoring case. There is no lookup when no
        // queue target is set, and the result is null when _workers is null or nothing matches.
        var definition = queueName is null ? null : _workers?.Definitions.FirstOrDefault(definition => string.Equals(definition.Queue, queueName, StringComparison.OrdinalIgnoreCase));
        var validationGate = validatorStages.Length == 1 ? validatorStages[0].ValidationGate : null;
        var mapper = mapperStages.Length == 1 ? mapperStages[0].Mapper : null;
        // Dedupe key precedence: the mutation's DedupeKey, then its Key, then the validation
        // gate's item dedupe key, and finally the literal default pattern.
        var dedupeKey = TrimToNull(queueDestination?.Mutation.DedupeKey)
            ?? TrimToNull(queueDestination?.Mutation.Key)
            ?? TrimToNull(validationGate?.Rules.ItemDedupeKey)
            ?? "url|canonicalUrl|link|id";
        var itemKey = TrimToNull(queueDestination?.Mutation.ItemKey);
        var itemKeyTemplate = TrimToNull(queueDestination?.Mutation.ItemKeyTemplate);
        var workflowStage = TrimToNull(queueDestination?.Mutation.WorkflowStage);
        // RequiresWorkflowEnvelope takes the worker definition's flag when one was found;
        // otherwise it is true whenever a queue destination exists. For example, a queue
        // destination with no matching worker definition gives true.
        return new PipelineExecutionTarget(
            pipelineId,
            extractorId,
            queueStage?.StageId,
            queueDestination,
            validationGate?.Id,
            mapper?.Id,
            queueName,
            workflowName,
            workflowStage,
            definition?.RequiresWorkflowEnvelope ?? queueDestination is not null,
            dedupeKey,
            itemKey,
            itemKeyTemplate,
            preflight.RequiredCapabilities.Select(requirement => requirement.Name).ToArray(),
            preflight.RequiredPolicyCategories.Select(requirement => requirement.Name).ToArray());
    }

    /// <summary>
    /// Builds a certification plan scoped to the single chosen extractor, with API and browser
    /// concurrency pinned to 1. All other limits and the traversal flag are forwarded unchanged
    /// from the preview request.
    /// </summary>
    private static ExtractorCertificationPlanRequest CreateCertificationPlanRequest(ExtractorPipelineExecutionPreviewRequest request, string extractorId)
    {
        return new ExtractorCertificationPlanRequest(
            new[] { extractorId },
            request.Mode,
            MaxExtractors: 1,
            TimeoutMs: request.TimeoutMs,
            MaxItems: request.MaxItems,
            MaxSamples: request.MaxSamples,
            MaxSampleBytes: request.MaxSampleBytes,
            MaxEvidenceBytes: request.MaxEvidenceBytes,
            MaxDiagnostics: request.MaxDiagnostics,
            MaxApiConcurrency: 1,
            MaxBrowserConcurrency: 1,
            MaxPages: request.MaxPages,
            MaxSections: request.MaxSections,
            RequireTraversalComplete: request.RequireTraversalComplete);
    }

    /// <summary>
    /// Returns null for non-queue destinations, because only the queue path needs a re-resolved
    /// target. For queue destinations it resolves the pipeline again instead of trusting the
    /// preview, and it throws BadRequest when no pipeline id is available or resolution reports any
    /// blocker.
    /// </summary>
    private PipelineExecutionTarget? ResolveStartTarget(ExtractorPipelineExecutionPreview preview, ExtractorPipelineExecutionStartRequest request)
    {
        if (!IsQueueDestination(preview.Destination))
        {
            return null;
        }

        // The preview's pipeline id wins; the start request's id is used only when the preview has
        // none.
        var pipelineId = TrimToNull(preview.PipelineId) ?? TrimToNull(request.PipelineId);
        if (pipelineId is null)
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.BadRequest, "Queue destination execution requires a pipeline id.", new { previewPipelineId = preview.PipelineId, requestPipelineId = request.PipelineId });
        }

        var blockers = new List<string>();
        var warnings = new List<string>();
        var target = ResolvePipelineTarget(pipelineId, preview.ExtractorId, blockers, warnings);
        // Unlike preview, a single blocker rejects the start. The collected warnings are only
        // attached to the exception details.
        if (target?.Destination is null || blockers.Count > 0)
        {
            throw new PipelineExecutionException(PipelineExecutionErrorKind.BadRequest, "Pipeline execution target could not be resolved.", new { pipelineId, blockers, warnings });
        }

        return target;
    }

    /// <summary>
    /// Covers three cases: a target with a queue destination, a target without one, and no target
    /// at all, where only the operations-history store collection is accepted. Blockers added here
    /// go into the same lists the caller passes to ResolvePipelineTarget and
    /// ResolveWorkflowRunPreview.
    /// </summary>
    private PipelineExecutionDestination ResolveDestination(
        ExtractorPipelineExecutionPreviewRequest request,
        PipelineExecutionTarget? target,
        bool queueOpen,
        bool ledgerOpen,
        List<string> blockers,
        List<string> warnings)
    {
        // A blank destination kind defaults to DestinationStore.
        var kind = TrimToNull(request.DestinationKind) ?? DestinationStore;
        if (target?.Destination is { } queueDestination)
        {
            // A pipeline destination of any kind other than queue is rejected at once, using the
            // shorter constructor argument list that carries only ids and the target.
            if (!string.Equals(queueDestination.Kind, DestinationQueue, StringComparison.OrdinalIgnoreCase))
            {
                blockers.Add($"Destination '{queueDestination.Id}' has kind '{queueDestination.Kind}', but this execution slice only supports queue destinations from pipelines.");
                return new PipelineExecutionDestination(queueDestination.Kind, queueDestination.Target ?? queueDestination.Id, false, "Only queue destinations are supported for pipeline handoff.", queueDestination.Id, queueDestination.Target, null, null, null);
            }

            // The checks below do not return early, so every failing condition adds its own
            // blocker and the caller sees all problems in one pass.
            if (!queueDestination.PipelineReady)
            {
                blockers.Add($"Destination '{queueDestination.Id}' is not pipeline-ready.");
            }
            if (!queueDestination.Availability.Available)
            {
                blockers.Add(queueDestination.Availability.Reason ?? $"Destination '{queueDestination.Id}' is not available.");
            }
            if (string.IsNullOrWhiteSpace(target.QueueName))
            {
                blockers.Add($"Queue destination '{queueDestination.Id}' does not declare a queue target.");
            }
            if (!queueOpen)
            {
                blockers.Add("Workspace queue repository is not open.");
            }
            if (!ledgerOpen)
            {
                blockers.Add("Workflow ledger repository is not open; queue handoff requires ledger provenance.");
            }
            if (string.IsNullOrWhiteSpace(target.WorkflowName))
            {
                blockers.Add($"Queue destination '{queueDestination.Id}' does not resolve to a workflow name.");
            }
            // A queue that requires envelopes is only a warning, because execution creates or
            // links ledger items before enqueueing.
            if (target.RequiresWorkflowEnvelope)
            {
                warnings.Add($"Queue '{target.QueueName}' requires workflow envelopes; pipeline execution will create/link ledger items before enqueue.");
            }
            warnings.Add("Queue pipeline execution hands off bounded extractor output through the descriptor-backed execution runner.");

            // Recomputes availability from the same conditions that raised blockers. For example,
            // with pipeline-ready and available flags set, a queue name, a workflow name, the
            // queue open but the ledger closed, this is false and exactly one blocker, about the
            // ledger, was added.
            var available = queueDestination.PipelineReady && queueDestination.Availability.Available && !string.IsNullOrWhiteSpace(target.QueueName) && !string.IsNullOrWhiteSpace(target.WorkflowName) && queueOpen && ledgerOpen;
            return new PipelineExecutionDestination(
                DestinationQueue,
                target.QueueName ?? queueDestination.Target ?? queueDestination.Id,
                available,
                null,
                queueDestination.Id,
                queueDestination.Target,
                target.QueueName,
                target.WorkflowName,
                target.WorkflowStage,
                queueOpen,
                ledgerOpen);
        }

        // No blocker is added here. ResolvePipelineTarget already records one for each way
        // Destination can be null: no queue stage, or a queue stage without a destination
        // contract.
        if (target is not null)
        {
            return new PipelineExecutionDestination(DestinationQueue, string.Empty, false, "Pipeline does not resolve a queue destination stage.", null, null, null, null, null);
        }

        // Without a pipeline target, an explicitly requested queue kind cannot be served, because
        // queue handoff needs the pipeline's destination contract.
        if (string.Equals(kind, DestinationQueue, StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("Queue destination execution requires a pipeline with a destinationId-backed queue stage.");
            return new PipelineExecutionDestination(DestinationQueue, TrimToNull(request.DestinationCollection) ?? string.Empty, false, "Queue destination requires pipeline destination contract.");
        }

        var collection = TrimToNull(request.DestinationCollection) ?? "pipeline-execution-results";
        if (!string.Equals(kind, DestinationStore, StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add($"Destination kind '{kind}' is not supported by this minimal execution slice; use '{DestinationStore}'.");
            return new PipelineExecutionDestination(kind, collection, false, "Only pipeline execution history destinations are supported.");
        }

        // Checked before the exact-name comparison, and the returned destination substitutes the
        // default collection name so an invalid name is not echoed back.
        if (!IsSafeCollectionName(collection))
        {
            blockers.Add("Destination collection must contain only letters, numbers, '.', '-', or '_'.");
            return new PipelineExecutionDestination(DestinationStore, "pipeline-execution-results", false, "Invalid collection name.");
        }

        // The comparison is ordinal. For example, "Pipeline-Execution-Results" passes the
        // safe-name check but is blocked here.
        if (!string.Equals(collection, "pipeline-execution-results", StringComparison.Ordinal))
        {
            blockers.Add($"Destination collection '{collection}' is not supported yet; this slice writes to 'pipeline-execution-results'.");
            return new PipelineExecutionDestination(DestinationStore, collection, false, "Only pipeline execution result collection is supported.");
        }

        return new PipelineExecutionDestination(DestinationStore, collection, true, null);
    }

    private static bool IsQueueDestination(PipelineExecutionDestination destination) => string.Equals(destination.Kind, DestinationQueue, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null only when there is no target and the destination is not a queue. Each field
    /// prefers the target's value and falls back to the destination's, and the stage source is
    /// reported as "unavailable" when no workflow stage is found.
    /// </summary>
    private static PipelineExecutionTargetSummary? CreateTargetSummary(PipelineExecutionTarget? target, PipelineExecutionDestination destination)
    {
        if (target is null && !IsQueueDestination(destination)) return null;
        return new PipelineExecutionTargetSummary(
            target?.Destination?.Id ?? destination.DestinationId,
            target?.Destination?.Mutation.Kind,
            target?.QueueName ?? destination.QueueName,
            target?.WorkflowName ?? destination.WorkflowName,
            target?.WorkflowStage ?? destination.WorkflowStage,
            string.IsNullOrWhiteSpace(target?.WorkflowStage ?? destination.WorkflowStage) ? "unavailable" : "destination.mutation.workflowStage",
            target?.Destination?.Target ?? destination.Target,
            target?.ItemKey,
            target?.ItemKeyTemplate);
    }

    /// <summary>
    /// A null MaxItems means MaxTake. Items are clamped to between 0 and MaxTake, and diagnostics
    /// default to 100 and are clamped to between 1 and MaxTake. For example, MaxItems -3 becomes 0
    /// and MaxDiagnostics 0 becomes 1. The item limit fills two bound slots, and the last slot
    /// never exceeds 100.
    /// </summary>
    private static PipelineExecutionBounds CreateBounds(ExtractorPipelineExecutionPreviewRequest request)
    {
        var effectiveMaxItems = Math.Clamp(request.MaxItems ?? MaxTake, 0, MaxTake);
        var effectiveMaxDiagnostics = Math.Clamp(request.MaxDiagnostics ?? 100, 1, MaxTake);
        return new PipelineExecutionBounds(effectiveMaxItems, effectiveMaxItems, effectiveMaxDiagnostics, Math.Min(100, effectiveMaxDiagnostics));
    }

    /// <summary>
    /// For queue destinations the prompt describes the workflow-run choice by strategy: isolated
    /// runs name the workflow and existing runs name the exact run id. A null or other strategy
    /// falls back to generic wording.
    /// </summary>
    private static string CreateConfirmationText(string extractorId, PipelineExecutionDestination destination, PipelineExecutionWorkflowRunPreview? workflowRun) =>
        IsQueueDestination(destination)
            ? $"Run extractor '{extractorId}', {(workflowRun?.Strategy switch { "isolated" => $"create a new isolated '{workflowRun.WorkflowName}' workflow run", "existing" => $"use exact workflow run '{workflowRun.WorkflowRunId}'", _ => "use the selected workflow run" })}, and enqueue bounded mapped items to '{destination.QueueName}' with workflow ledger provenance?"
            : $"Run extractor '{extractorId}' and persist bounded pipeline execution records to operations history?";

    /// <summary>
    /// Requires 1 to 128 characters. char.IsLetterOrDigit accepts any Unicode letter or digit, not
    /// only ASCII.
    /// </summary>
    private static bool IsSafeCollectionName(string collection) => collection.Length is > 0 and <= 128 && collection.All(static ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_');

    /// <summary>
    /// The workflow run id fills both the generic id slot and the dedicated run id slot. The
    /// workflow name falls back to the destination's, and the stage falls back to the target's when
    /// the destination has none.
    /// </summary>
    private static PipelineExecutionDestinationWriteSummary CreateQueueWriteSummary(
        LiveRun live,
        string? workflowName,
        string? workflowRunId,
        bool written,
        string? error) =>
        new(
            live.Destination.Kind,
            live.Destination.Collection,
            workflowRunId,
            written,
            error,
            live.Destination.DestinationId,
            live.Destination.QueueName,
            workflowName ?? live.Destination.WorkflowName,
            workflowRunId,
            live.Destination.WorkflowStage ?? live.Target?.WorkflowStage);

    /// <summary>
    /// Returns 0 for null and for any non-array element, instead of throwing as GetArrayLength
    /// would.
    /// </summary>
    private static int GetArrayLength(JsonElement? element) => element is { ValueKind: JsonValueKind.Array } value ? value.GetArrayLength() : 0;

    private static IReadOnlyList<JsonElement> GetItemElements(JsonElement? element)
    {
        if (element is null)
        {
            return Array.Empty<JsonElement>();
        }
        return GetItemElements(element.Value);
    }

    /// <summary>
    /// Arrays yield their elements. Objects yield the first of "items", "jobs" or "results" that is
    /// an array, and otherwise the object itself as one item. Any other kind yields nothing. For
    /// example, {"items":{},"results":[3]} skips the non-array "items" and returns one item.
    /// Elements are cloned so they remain usable after the source JsonDocument is disposed.
    /// </summary>
    private static IReadOnlyList<JsonElement> GetItemElements(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            return element.EnumerateArray().Select(static item => item.Clone()).ToArray();
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<JsonElement>();
        }

        foreach (var name in new[] { "items", "jobs", "results" })
        {
            if (element.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array)
            {
                return items.EnumerateArray().Select(static item => item.Clone()).ToArray();
            }
        }

        return new[] { element.Clone() };
    }

    /// <summary>
    /// Rebuilds each item from its raw text as a JsonNode, because a JsonElement cannot be added to
    /// a JsonArray directly, and returns a detached {"items": [...]} element.
    /// </summary>
    private static JsonElement WrapItems(IReadOnlyList<JsonElement> items)
    {
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var item in items)
        {
            array.Add(System.Text.Json.Nodes.JsonNode.Parse(item.GetRawText()));
        }

        return JsonSerializer.SerializeToElement(new System.Text.Json.Nodes.JsonObject { ["items"] = array }, JsonOptions);
    }

    /// <summary>
    /// The sample root's shape follows the validation gate's input endpoint: a bare array when that
    /// type is "array", otherwise the wrapped object.
    /// </summary>
    private JsonElement CreatePipelineSampleRoot(PipelineExecutionTarget target, IReadOnlyList<JsonElement> items)
    {
        var requiresArrayRoot = ValidationGateRequiresArrayRoot(target);
        return requiresArrayRoot ? CreateItemsArray(items) : WrapItems(items);
    }

    private bool ValidationGateRequiresArrayRoot(PipelineExecutionTarget target)
    {
        // With no gate id, or a gate that cannot be found, the wrapped object form is used.
        if (string.IsNullOrWhiteSpace(target.ValidationGateId)) return false;
        var gate = _validationGates.GetGate(target.ValidationGateId);
        return string.Equals(gate?.InputEndpoint?.Type, "array", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same node round-trip as WrapItems, but the result is a top-level array with no wrapper.
    /// </summary>
    private static JsonElement CreateItemsArray(IReadOnlyList<JsonElement> items)
    {
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var item in items)
        {
            array.Add(System.Text.Json.Nodes.JsonNode.Parse(item.GetRawText()));
        }

        return JsonSerializer.SerializeToElement(array, JsonOptions);
    }

    /// <summary>
    /// For non-queue destinations it returns null and blocks any workflow-run fields that were
    /// supplied. For queue destinations it always returns a preview record, even a blocked one. The
    /// strategy is lowercased first, so "Isolated" is accepted, and only the isolated strategy is
    /// marked "pipeline" rather than "external".
    /// </summary>
    private static PipelineExecutionWorkflowRunPreview? ResolveWorkflowRunPreview(
        ExtractorPipelineExecutionPreviewRequest request,
        PipelineExecutionDestination destination,
        IWorkflowLedgerRepository? ledger,
        List<string> blockers)
    {
        var requestedStrategy = TrimToNull(request.WorkflowRunStrategy)?.ToLowerInvariant();
        var requestedRunId = TrimToNull(request.WorkflowRunId);
        if (!IsQueueDestination(destination))
        {
            if (requestedStrategy is not null || requestedRunId is not null)
            {
                blockers.Add("Workflow-run selection is supported only for queue destination execution.");
            }

            return null;
        }

        var workflowName = TrimToNull(destination.WorkflowName);
        if (requestedStrategy is null)
        {
            blockers.Add("Queue destination execution requires workflowRunStrategy 'isolated' or 'existing'.");
            return new PipelineExecutionWorkflowRunPreview("unselected", workflowName, requestedRunId, false, null, null, false, "An explicit workflow-run strategy is required.", "external");
        }

        if (requestedStrategy is not ("isolated" or "existing"))
        {
            blockers.Add($"Workflow-run strategy '{requestedStrategy}' is unsupported; use 'isolated' or 'existing'.");
            return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, requestedRunId, false, null, null, false, "The requested workflow-run strategy is unsupported.", "external");
        }

        // An isolated run is not looked up, because it is created later at handoff time. It is
        // ready only when no run id was given, a ledger is present and the workflow name resolved.
        if (requestedStrategy == "isolated")
        {
            if (requestedRunId is not null)
            {
                blockers.Add("workflowRunId must be omitted when workflowRunStrategy is 'isolated'.");
            }

            var isolatedReady = requestedRunId is null && ledger is not null && workflowName is not null;
            return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, null, true, null, null, isolatedReady, isolatedReady ? "A new isolated workflow run will be created immediately before queue handoff." : "The isolated workflow run cannot be created with the current request and workspace state.", "pipeline");
        }

        if (requestedRunId is null)
        {
            blockers.Add("workflowRunId is required when workflowRunStrategy is 'existing'.");
            return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, null, false, null, null, false, "An exact workflow run id is required.", "external");
        }

        // A null ledger adds no blocker in this method; it only marks the preview unavailable.
        if (ledger is null)
        {
            return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, requestedRunId, false, null, null, false, "The workflow ledger repository is not open.", "external");
        }

        var run = ledger.GetRun(requestedRunId);
        if (run is null)
        {
            blockers.Add($"Workflow run '{requestedRunId}' was not found.");
            return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, requestedRunId, false, false, null, false, "The selected workflow run was not found.", "external");
        }

        // The workflow name must match case-sensitively, while the status is compared ignoring
        // case. Both checks run, so a run with the wrong workflow that is also stopped produces
        // two blockers.
        var nameMatches = string.Equals(run.WorkflowName, workflowName, StringComparison.Ordinal);
        var statusMatches = string.Equals(run.Status, "running", StringComparison.OrdinalIgnoreCase);
        if (!nameMatches)
        {
            blockers.Add($"Workflow run '{requestedRunId}' belongs to '{run.WorkflowName}', not '{workflowName}'.");
        }
        if (!statusMatches)
        {
            blockers.Add($"Workflow run '{requestedRunId}' is '{run.Status}', not running.");
        }

        var available = nameMatches && statusMatches;
        return new PipelineExecutionWorkflowRunPreview(requestedStrategy, workflowName, run.Id, false, true, run.Status, available, available ? "The exact running workflow run will be used for queue handoff." : "The selected workflow run is incompatible with this pipeline execution.", "external");
    }

    /// <summary>
    /// Runs at handoff, so every mismatch throws rather than becoming a blocker. The selection and
    /// ledger state are checked again because the run may have changed since the preview.
    /// </summary>
    private WorkflowRun ResolveWorkflowRun(IWorkflowLedgerRepository ledger, string workflowName, LiveRun live)
    {
        var selection = live.WorkflowRun ?? throw new InvalidOperationException("Queue handoff is missing an explicit workflow-run selection.");
        if (!string.Equals(selection.WorkflowName, workflowName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Queue handoff workflow-run selection no longer matches the destination workflow.");
        }

        // Strategy comparisons here are ordinal, which relies on the preview having stored the
        // lowercased strategy.
        if (selection.Strategy == "existing")
        {
            var runId = TrimToNull(selection.WorkflowRunId) ?? throw new InvalidOperationException("Existing workflow-run selection is missing its exact run id.");
            var existing = ledger.GetRun(runId) ?? throw new InvalidOperationException($"Workflow run '{runId}' was not found before queue handoff.");
            if (!string.Equals(existing.WorkflowName, workflowName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Workflow run '{runId}' belongs to '{existing.WorkflowName}', not '{workflowName}'.");
            }

            if (!string.Equals(existing.Status, "running", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Workflow run '{runId}' is '{existing.Status}', not running.");
            }

            return existing;
        }

        if (selection.Strategy != "isolated")
        {
            throw new InvalidOperationException($"Workflow-run strategy '{selection.Strategy}' is unsupported.");
        }

        // Reuse an isolated run already recorded for this pipeline run before starting another one.
        // It is persisted in the pipeline execution document immediately after StartRun succeeds.
        var pipelineRunId = ReadPersistedWorkflowRunId(live.RunId);
        // A persisted run that has since stopped or belongs to another workflow makes this method
        // throw instead of falling through to create a new run.
        if (pipelineRunId is not null)
        {
            var persisted = ledger.GetRun(pipelineRunId) ?? throw new InvalidOperationException($"Pipeline-owned workflow run '{pipelineRunId}' was not found.");
            if (!string.Equals(persisted.WorkflowName, workflowName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Pipeline-owned workflow run '{pipelineRunId}' belongs to '{persisted.WorkflowName}', not '{workflowName}'.");
            }
            if (!string.Equals(persisted.Status, "running", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Pipeline-owned workflow run '{pipelineRunId}' is '{persisted.Status}' and cannot accept recovered handoff work.");
            }

            return persisted;
        }

        // The source tag uses the pipeline id, or the extractor id when there is none. The
        // metadata links the new run back to this pipeline run, certification run and destination
        // queue.
        var created = ledger.StartRun(workflowName, new WorkflowRunOptions
        {
            Source = $"pipeline:{live.PipelineId ?? live.ExtractorId}",
            MetadataJson = JsonSerializer.Serialize(new
            {
                reason = "pipeline.execution",
                pipelineRunId = live.RunId,
                live.PipelineId,
                live.ExtractorId,
                live.CertificationRunId,
                destinationId = live.Destination.DestinationId,
                queueName = live.Destination.QueueName,
            }, JsonOptions),
        });
        // Without this step a recovered handoff for the same pipeline run would find no persisted
        // id and start a second isolated run.
        PersistWorkflowRunOwnership(live, created);
        return created;
    }

    /// <summary>
    /// Returns null when the operations store or the run document is absent. Otherwise it reads a
    /// top-level "workflowRunId" and falls back to one nested under "workflowRun".
    /// </summary>
    private string? ReadPersistedWorkflowRunId(string pipelineRunId)
    {
        var document = _workspaceServices.Operations?.GetDocument("pipeline-execution-runs", pipelineRunId);
        if (document is null)
        {
            return null;
        }

        using var json = JsonDocument.Parse(document.DataJson);
        return GetString(json.RootElement, "workflowRunId") ??
            (json.RootElement.TryGetProperty("workflowRun", out var workflowRun) ? GetString(workflowRun, "workflowRunId") : null);
    }
}
