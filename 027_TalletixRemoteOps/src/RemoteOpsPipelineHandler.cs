/*
 * Serves pipeline operations as handlers that each take an optional JSON parameter object and pass
 * the work to injected workspace, pipeline, authoring and execution services. The operations are
 * inventory, detail, validation, preflight, planning, authoring, execution and evidence export.
 * Every public handler runs the same steps in order. It rejects parameter names outside its own
 * allowed list, requires an open workspace through EnsureWorkspace, and reads bounded parameters
 * through RemoteOpsParameterReader. It then calls one service and may translate that service's
 * exceptions into RemoteOpsRpcException. ListPipelines adds in-memory filtering, optional
 * preflight filtering and id-ordered paging. ExportPipelineExecutionEvidence is the only handler
 * that writes through the injected file system: it builds JSON documents from stored runs and
 * results, orders and pages them, writes them under the workspace within file and byte caps, and
 * pins each source operation document.
 */
namespace Talletix.RemoteOps;

public sealed class RemoteOpsPipelineHandler(
    Talletix.Services.IMcpWorkspaceServices workspaceServices,
    Talletix.Services.IPipelinePreflightService pipelines,
    Talletix.Services.IPipelineExecutionPlanService executionPlans,
    Talletix.Services.IPipelineAuthoringService authoring,
    Talletix.Services.IExtractorPipelineExecutionService pipelineExecution,
    Talletix.Services.IFileSystem fileSystem)
{
    /// <summary>
    /// Default and ceiling for page sizes in inventory, validation and result listing.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    /// <summary>
    /// Upper bound for skip values, and also the cap on how many documents the evidence export
    /// lists from each operations collection.
    /// </summary>
    private const int MaxSkip = 1_000_000;
    private const int DefaultExportTake = 100;
    private const int MaxExportTake = 1000;
    /// <summary>
    /// Export byte limits: the default is 5 × 1024 × 1024 = 5,242,880 bytes and the ceiling is 10 ×
    /// 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    private const int DefaultExportMaxBytes = 5 * 1024 * 1024;
    private const int MaxExportBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Workspace-relative folder that every exported evidence file sits under, e.g.
    /// evidence/pipeline-execution/runs/&lt;run&gt;/run.json.
    /// </summary>
    private const string EvidenceRoot = "evidence/pipeline-execution";

    /// <summary>
    /// Web defaults give camelCase property names. Null members are left out, so an `operation`
    /// member set to null does not appear in the exported JSON. Indented output means the byte
    /// counts used for the export budget include the whitespace.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ExportJsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Dependencies captured from the primary constructor. _workspaceServices supplies the current
    /// workspace and the operations repository, and _fileSystem is used only by the evidence
    /// export.
    /// </summary>
    private readonly Talletix.Services.IMcpWorkspaceServices _workspaceServices = workspaceServices;
    private readonly Talletix.Services.IPipelinePreflightService _pipelines = pipelines;
    private readonly Talletix.Services.IPipelineExecutionPlanService _executionPlans = executionPlans;
    private readonly Talletix.Services.IPipelineAuthoringService _authoring = authoring;
    private readonly Talletix.Services.IExtractorPipelineExecutionService _pipelineExecution = pipelineExecution;
    private readonly Talletix.Services.IFileSystem _fileSystem = fileSystem;

    /// <summary>
    /// Returns one page of workspace pipelines. The list is filtered first by field parameters and
    /// then, if asked, by preflight state, and is ordered by id. Only the generated diagnostics
    /// tied to the returned page come back with it.
    /// </summary>
    public RemoteOpsPipelineInventoryResult ListPipelines(System.Text.Json.JsonElement? parameters)
    {
        // Both names of each alias pair are allowed. Any other name fails here, before the
        // workspace check or any service call.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "skip", "take", "id", "pipelineId", "workflow", "workflowName", "status", "tag", "stageKind", "extractorId", "destinationId", "origin", "preflightReady", "preflightReadyOnly", "blocked", "blockedOnly", "search");
        EnsureWorkspace();
        // Default 0, allowed range 0 to MaxSkip. take defaults to DefaultPageSize and is bounded
        // by MaxPageSize.
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var result = _pipelines.ReadCurrentWorkspace();
        // ApplyFilters is a lazy iterator, so its parameters are read and the filter runs only
        // here. ToArray fixes the set so the preflight step and the count see the same items.
        var filtered = ApplyFilters(result.Pipelines, parameters).ToArray();
        // Preflight filtering runs after the field filters, so the preflight service is called
        // only for pipelines that already passed them.
        filtered = ApplyPreflightFilters(filtered, parameters);
        // Ordering by id before Skip/Take keeps pages stable between calls. With 250 matches,
        // skip=100 and take=100 return matches 101 to 200 in id order.
        var page = filtered
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .Select(CreateInventoryItem)
            .ToArray();
        // Collects the distinct, non-blank extractor ids of the returned page so that only
        // generated diagnostics for these pipelines are returned.
        var pageExtractorIds = page
            .Select(item => item.GeneratedFromExtractorId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // PipelineCount is the unfiltered workspace count, while filtered.Length is the match
        // count. The more-pages flag is skip + page.Length < filtered.Length: with 250 matches,
        // skip=200 gives a page of 50 and 250 < 250 is false. Generated diagnostics are also
        // capped at take.
        return new RemoteOpsPipelineInventoryResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.GeneratedAt,
            result.PipelineCount,
            filtered.Length,
            skip,
            take,
            skip + page.Length < filtered.Length,
            result.Diagnostics,
            page,
            result.GeneratedDiagnostics.Where(item => pageExtractorIds.Contains(item.ExtractorId)).Take(take).ToArray());
    }

    /// <summary>
    /// Flattens a pipeline record into the inventory shape: its stage count plus one slim entry per
    /// stage holding id, kind, extractor, mapper, destination and schema path. Other stage fields
    /// that MatchesSearch can match on, such as labels and queue names, are not carried over.
    /// </summary>
    private static RemoteOpsPipelineInventoryItem CreateInventoryItem(Talletix.Semantics.Pipelines.PipelineRecord item)
        => new(
            item.Id,
            item.Label,
            item.WorkflowName,
            item.Status,
            item.Tags,
            item.SourcePath,
            item.OriginKind,
            item.TemplateId,
            item.GeneratorId,
            item.GeneratedFromExtractorId,
            item.Stages.Count,
            item.Stages.Select(stage => new RemoteOpsPipelineStageInventoryItem(
                stage.Id,
                stage.Kind,
                stage.ExtractorId,
                stage.MapperId,
                stage.DestinationId,
                stage.SchemaPath)).ToArray());

    /// <summary>
    /// Looks up one pipeline by id, case-insensitively. An unknown id is not an error: the result
    /// reports found=false and carries the requested id.
    /// </summary>
    public RemoteOpsPipelineDetailResult GetPipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "pipelineId");
        EnsureWorkspace();
        // "id" wins when present. "pipelineId" goes through the required-string reader only when
        // "id" is absent.
        var requestedId = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "pipelineId");
        var result = _pipelines.ReadCurrentWorkspace();
        // Ids compare case-insensitively, so "Orders" and "orders" find the same record. If ids
        // repeat, the first match in the service's order is used.
        var item = result.Pipelines.FirstOrDefault(pipeline => string.Equals(pipeline.Id, requestedId, StringComparison.OrdinalIgnoreCase));
        // When no pipeline matched, the filter passes every generated diagnostic. Otherwise it
        // keeps those tied to the pipeline's id or to its generating extractor. Either way at most
        // DefaultPageSize (100) are returned.
        return new RemoteOpsPipelineDetailResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            item is not null,
            requestedId,
            item,
            result.Diagnostics,
            result.GeneratedDiagnostics
                .Where(diagnostic => item is null
                    || string.Equals(diagnostic.PipelineId, item.Id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(diagnostic.ExtractorId, item.GeneratedFromExtractorId, StringComparison.OrdinalIgnoreCase))
                .Take(DefaultPageSize)
                .ToArray());
    }

    /// <summary>
    /// Passes take to the validation service, which applies it itself, then copies the service
    /// result into the remote result shape field by field.
    /// </summary>
    public RemoteOpsPipelineValidationResult ValidatePipelines(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        EnsureWorkspace();
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var result = _pipelines.ValidateCurrentWorkspace(take);
        return new RemoteOpsPipelineValidationResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.PipelineCount,
            result.Diagnostics,
            result.Issues,
            result.GeneratedDiagnostics);
    }

    /// <summary>
    /// Runs preflight for one pipeline, with the same id/pipelineId alias handling as GetPipeline,
    /// and returns the service report unchanged.
    /// </summary>
    public Talletix.Semantics.Pipelines.PipelinePreflightReport PreflightPipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "pipelineId");
        EnsureWorkspace();
        var pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "pipelineId");
        return _pipelines.Preflight(pipelineId);
    }

    /// <summary>
    /// Builds an execution plan request from the parameters. Both id reads here are optional, so a
    /// null pipeline id can reach CreatePlan.
    /// </summary>
    public Talletix.Data.PipelineExecutionPlan PlanPipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            "id",
            "pipelineId",
            "maxItems",
            "maxConcurrency",
            "stopAfterFailures",
            "includeDiagnostics",
            "includeStageDetails",
            "includeHealth");
        // The numeric limits are read with the full int range, so any range checking of maxItems,
        // maxConcurrency and stopAfterFailures is left to the plan service. includeDiagnostics and
        // includeStageDetails default to true and includeHealth to false.
        EnsureWorkspace();
        var pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        return _executionPlans.CreatePlan(new Talletix.Data.PipelineExecutionPlanRequest(
            pipelineId,
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxItems", int.MinValue, int.MaxValue),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxConcurrency", int.MinValue, int.MaxValue),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "stopAfterFailures", int.MinValue, int.MaxValue),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeStageDetails", true),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeHealth", false)));
    }

    /// <summary>
    /// Parameter names shared by draft, diff and upsert. Diff and Upsert add their own names
    /// through collection spreads, so a name added here is accepted by all three.
    /// </summary>
    private static readonly string[] PipelineAuthoringDraftParameterNames =
    [
        "id",
        "pipelineId",
        "extractorId",
        "destinationId",
        "destinationKind",
        "validatorId",
        "mapperId",
        "label",
        "name",
        "description",
        "workflow",
        "workflowName",
        "bounds",
        "expectedHash",
        "pipeline"
    ];

    /// <summary>
    /// Draft and Diff call the authoring service without the catch used by Upsert and Delete, so a
    /// PipelineAuthoringException from them propagates as thrown.
    /// </summary>
    public Talletix.Data.PipelineAuthoringDraftResult DraftPipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, PipelineAuthoringDraftParameterNames);
        EnsureWorkspace();
        return _authoring.Draft(CreateAuthoringDraftRequest(parameters));
    }

    public Talletix.Data.PipelineAuthoringDiffResult DiffPipeline(System.Text.Json.JsonElement? parameters)
    {
        // includeContent defaults to false and is the only parameter Diff adds to the shared draft
        // set.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [.. PipelineAuthoringDraftParameterNames, "includeContent"]);
        EnsureWorkspace();
        return _authoring.Diff(new Talletix.Data.PipelineAuthoringDiffRequest(
            CreateAuthoringDraftRequest(parameters),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeContent", false)));
    }

    /// <summary>
    /// Writes a pipeline definition. confirm and replace default to false, and the three follow-up
    /// checks (validation, preflight, execution plan) default to true.
    /// </summary>
    public Talletix.Data.PipelineAuthoringUpsertResult UpsertPipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [.. PipelineAuthoringDraftParameterNames, "confirm", "replace", "runValidation", "runPreflight", "runExecutionPlan"]);
        EnsureWorkspace();
        try
        {
            // expectedHash is read twice from the same parameter: once inside the draft request
            // and once as the upsert's own field, so both carry the same value.
            return _authoring.Upsert(new Talletix.Data.PipelineAuthoringUpsertRequest(
                CreateAuthoringDraftRequest(parameters),
                RemoteOpsParameterReader.GetStringParam(parameters, "expectedHash"),
                RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
                RemoteOpsParameterReader.GetBoolParam(parameters, "replace", false),
                RemoteOpsParameterReader.GetBoolParam(parameters, "runValidation", true),
                RemoteOpsParameterReader.GetBoolParam(parameters, "runPreflight", true),
                RemoteOpsParameterReader.GetBoolParam(parameters, "runExecutionPlan", true)));
        }
        catch (Talletix.Services.PipelineAuthoringException ex)
        {
            // A Conflict kind becomes error code -32008 and every other kind becomes an
            // invalid-params error, with the service's data object kept in both cases.
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Deletes a pipeline by id. confirm defaults to false and runValidation to true, and authoring
    /// errors are mapped the same way as in UpsertPipeline.
    /// </summary>
    public Talletix.Data.PipelineAuthoringDeleteResult DeletePipeline(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "pipelineId", "expectedHash", "confirm", "runValidation");
        EnsureWorkspace();
        try
        {
            return _authoring.Delete(new Talletix.Data.PipelineAuthoringDeleteRequest(
                RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "pipelineId"),
                RemoteOpsParameterReader.GetStringParam(parameters, "expectedHash"),
                RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
                RemoteOpsParameterReader.GetBoolParam(parameters, "runValidation", true)));
        }
        catch (Talletix.Services.PipelineAuthoringException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Parameter names accepted by execution preview. The start list below reuses them all, so both
    /// requests are built from the same names.
    /// </summary>
    private static readonly string[] PipelineExecutionPreviewParameterNames =
    [
        "id",
        "pipelineId",
        "extractorId",
        "destinationKind",
        "destinationCollection",
        "mode",
        "timeoutMs",
        "maxItems",
        "maxSamples",
        "maxSampleBytes",
        "maxEvidenceBytes",
        "maxDiagnostics",
        "maxPages",
        "maxSections",
        "requireTraversalComplete",
        "input",
        "inputs",
        "workflowRunStrategy",
        "workflowRunId"
    ];

    /// <summary>
    /// Start accepts everything preview does plus previewHash, confirm and idempotencyKey, which
    /// CreateExecutionStartRequest reads.
    /// </summary>
    private static readonly string[] PipelineExecutionStartParameterNames =
    [
        .. PipelineExecutionPreviewParameterNames,
        "previewHash",
        "confirm",
        "idempotencyKey"
    ];

    /// <summary>
    /// Parameter names for evidence export. confirm is listed here so that it passes the
    /// unknown-name check, and the handler then insists that it be true.
    /// </summary>
    private static readonly string[] PipelineExecutionEvidenceExportParameterNames =
    [
        "runId",
        "resultId",
        "pipelineId",
        "extractorId",
        "status",
        "includeRuns",
        "includeResults",
        "skip",
        "take",
        "maxFiles",
        "maxBytes",
        "includeOperationDetail",
        "confirm"
    ];

    /// <summary>
    /// Builds a preview request and returns the execution service's preview. Service exceptions are
    /// not translated here.
    /// </summary>
    public Talletix.Data.ExtractorPipelineExecutionPreview PreviewPipelineExecution(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, PipelineExecutionPreviewParameterNames);
        EnsureWorkspace();
        return _pipelineExecution.Preview(CreateExecutionPreviewRequest(parameters));
    }

    /// <summary>
    /// Starts an execution. previewHash and idempotencyKey go through required reads while the
    /// request is built, before Start is called.
    /// </summary>
    public Talletix.Data.ExtractorPipelineExecutionStartResult StartPipelineExecution(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, PipelineExecutionStartParameterNames);
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.Start(CreateExecutionStartRequest(parameters));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            // Conflict maps to error code -32008. Both the InvalidParams arm and the default arm
            // map to an invalid-params error carrying the exception's data object.
            throw ex.Kind switch
            {
                Talletix.Data.PipelineExecutionErrorKind.Conflict => new RemoteOpsRpcException(-32008, ex.Message, ex.DataObject),
                Talletix.Data.PipelineExecutionErrorKind.InvalidParams => RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject),
                _ => RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject)
            };
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the start path is also reported as invalid params,
            // with only its message.
            throw RemoteOpsParameterReader.InvalidParams(ex.Message);
        }
    }

    /// <summary>
    /// Every PipelineExecutionException here becomes invalid params, including a Conflict kind,
    /// unlike the handlers that use ToRemoteOpsException.
    /// </summary>
    public Talletix.Data.ExtractorPipelineExecutionStatusResult GetPipelineExecutionStatus(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.GetStatus(RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject);
        }
    }

    /// <summary>
    /// Reads the lifecycle summary for a run. Here a Conflict kind does map to -32008 through
    /// ToRemoteOpsException.
    /// </summary>
    public Talletix.Data.PipelineWorkflowLifecycleSummary GetPipelineExecutionLifecycle(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.GetLifecycle(RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// maxItems defaults to 10 within 1 to 100, and concurrency defaults to 1 within 1 to 8.
    /// </summary>
    public Talletix.Data.PipelineDownstreamPreview PreviewPipelineExecutionDownstream(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId", "maxItems", "concurrency");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.PreviewDownstream(new Talletix.Data.PipelineDownstreamPreviewRequest(
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"),
                RemoteOpsParameterReader.GetIntParam(parameters, "maxItems", 10, 1, 100),
                RemoteOpsParameterReader.GetIntParam(parameters, "concurrency", 1, 1, 8)));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Needs runId, previewHash and idempotencyKey. confirm defaults to false, and maxItems and
    /// concurrency use the same defaults and ranges as the downstream preview.
    /// </summary>
    public Talletix.Data.PipelineDownstreamStartResult StartPipelineExecutionDownstream(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            "runId",
            "previewHash",
            "idempotencyKey",
            "confirm",
            "maxItems",
            "concurrency");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.StartDownstream(new Talletix.Data.PipelineDownstreamStartRequest(
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "previewHash"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "idempotencyKey"),
                RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
                RemoteOpsParameterReader.GetIntParam(parameters, "maxItems", 10, 1, 100),
                RemoteOpsParameterReader.GetIntParam(parameters, "concurrency", 1, 1, 8)));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Downstream status is looked up by actionId rather than by runId.
    /// </summary>
    public Talletix.Data.PipelineDownstreamStatusResult GetPipelineExecutionDownstreamStatus(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "actionId");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.GetDownstreamStatus(RemoteOpsParameterReader.GetRequiredStringParam(parameters, "actionId"));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// itemIds is an optional string array. maxItems defaults to 100 within 1 to 1000.
    /// </summary>
    public Talletix.Data.PipelineExecutionControlPreview PreviewPipelineExecutionControl(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId", "action", "itemIds", "maxItems");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.PreviewControl(new Talletix.Data.PipelineExecutionControlPreviewRequest(
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "action"),
                RemoteOpsParameterReader.GetStringArrayParam(parameters, "itemIds"),
                RemoteOpsParameterReader.GetIntParam(parameters, "maxItems", 100, 1, 1000)));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Same inputs as the control preview, plus the required previewHash and idempotencyKey,
    /// confirm (default false) and an optional free-text reason.
    /// </summary>
    public Talletix.Data.PipelineExecutionControlResult ExecutePipelineExecutionControl(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId", "action", "previewHash", "idempotencyKey", "confirm", "itemIds", "maxItems", "reason");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.ExecuteControl(new Talletix.Data.PipelineExecutionControlRequest(
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "action"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "previewHash"),
                RemoteOpsParameterReader.GetRequiredStringParam(parameters, "idempotencyKey"),
                RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
                RemoteOpsParameterReader.GetStringArrayParam(parameters, "itemIds"),
                RemoteOpsParameterReader.GetIntParam(parameters, "maxItems", 100, 1, 1000),
                RemoteOpsParameterReader.GetStringParam(parameters, "reason")));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw ToRemoteOpsException(ex);
        }
    }

    /// <summary>
    /// Every filter is optional and passed through as read. skip and take use the same bounds as
    /// ListPipelines, and no exception translation is done here.
    /// </summary>
    public Talletix.Data.PipelineExecutionResultsPage ListPipelineExecutionResults(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "runId", "pipelineId", "extractorId", "status", "skip", "take");
        EnsureWorkspace();
        return _pipelineExecution.ListResults(new Talletix.Data.PipelineExecutionListResultsRequest(
            RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "status"),
            RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip),
            RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize)));
    }

    /// <summary>
    /// As with run status, every PipelineExecutionException becomes an invalid-params error with
    /// the exception's data object.
    /// </summary>
    public Talletix.Data.PipelineExecutionResultDetail GetPipelineExecutionResult(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "resultId");
        EnsureWorkspace();
        try
        {
            return _pipelineExecution.GetResult(RemoteOpsParameterReader.GetRequiredStringParam(parameters, "resultId"));
        }
        catch (Talletix.Data.PipelineExecutionException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject);
        }
    }

    /// <summary>
    /// Writes run and result evidence as JSON files inside the workspace and returns what was
    /// written, what was left out and why.
    /// </summary>
    public RemoteOpsPipelineExecutionEvidenceExportResult ExportPipelineExecutionEvidence(System.Text.Json.JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, PipelineExecutionEvidenceExportParameterNames);
        EnsureWorkspace();
        // The confirm check comes before the operations repository is touched or anything is
        // written. Without confirm=true the call fails and its data carries confirm=false.
        if (!RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false))
        {
            throw RemoteOpsParameterReader.InvalidParams("Exporting pipeline execution evidence writes workspace files and requires confirm=true.", new { confirm = false });
        }

        // CurrentWorkspace cannot be null here because EnsureWorkspace has just checked it. The
        // operations repository is checked on its own below.
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        if (operations is null)
        {
            throw RemoteOpsParameterReader.InvalidParams("Operations repository is not open.");
        }

        var runId = RemoteOpsParameterReader.GetStringParam(parameters, "runId");
        var resultId = RemoteOpsParameterReader.GetStringParam(parameters, "resultId");
        var pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        var extractorId = RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var status = RemoteOpsParameterReader.GetStringParam(parameters, "status");
        var includeRuns = RemoteOpsParameterReader.GetBoolParam(parameters, "includeRuns", true);
        var includeResults = RemoteOpsParameterReader.GetBoolParam(parameters, "includeResults", true);
        var includeOperationDetail = RemoteOpsParameterReader.GetBoolParam(parameters, "includeOperationDetail", false);
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        // take defaults to 100 (max 1000). maxFiles defaults to take, so by default the file cap
        // equals the page size. maxBytes defaults to 5 MiB within 1024 bytes to 10 MiB.
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultExportTake, MaxExportTake);
        var maxFiles = RemoteOpsParameterReader.GetIntParam(parameters, "maxFiles", take, 1, MaxExportTake);
        var maxBytes = RemoteOpsParameterReader.GetIntParam(parameters, "maxBytes", DefaultExportMaxBytes, 1024, MaxExportBytes);
        // One timestamp is shared by every exported payload and by the result, so all files from
        // one export carry the same exportedAt.
        var exportedAt = DateTimeOffset.UtcNow;
        var limitations = new List<string>();

        // limitations collects notes for the caller. Paths rejected during writing are added to it
        // later.
        if (!includeOperationDetail)
        {
            limitations.Add("Compact operation detail was omitted; set includeOperationDetail=true to export bounded parsed operation detail.");
        }

        limitations.Add("Raw operation documents, raw page content, screenshots, secrets, captured-result payloads, absolute implementation paths, and arbitrary workspace files are never exported.");

        // The candidate builders are lazy iterators and run inside AddRange. Each one lists its
        // whole collection, up to MaxSkip documents, and makes one service lookup per document
        // before paging.
        var candidates = new List<PipelineExecutionEvidenceExportCandidate>();
        if (includeRuns)
        {
            candidates.AddRange(CreateRunEvidenceCandidates(operations, exportedAt, includeOperationDetail, runId, pipelineId, extractorId, status));
        }

        if (includeResults)
        {
            candidates.AddRange(CreateResultEvidenceCandidates(operations, exportedAt, includeOperationDetail, runId, resultId, pipelineId, extractorId, status));
        }

        // Kind uses ordinal comparison, so "result" ('e') sorts before "run" ('u') and all results
        // come before runs. Ties are broken by run id, extractor id and then key, which makes
        // skip/take repeatable over unchanged data.
        var selected = candidates
            .OrderBy(candidate => candidate.Kind, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.RunId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.ExtractorId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Key, StringComparer.Ordinal)
            .ToArray();
        var page = selected.Skip(skip).Take(take).ToArray();
        var files = new List<RemoteOpsPipelineExecutionEvidenceExportFile>();
        var totalBytes = 0L;
        string? truncationReason = null;

        // The file cap is checked before serializing, so once maxFiles files exist the loop stops
        // without extra work.
        foreach (var candidate in page)
        {
            if (files.Count >= maxFiles)
            {
                truncationReason = $"maxFiles {maxFiles} reached.";
                break;
            }

            // Each payload is serialized once. The same string is measured and written, so the
            // byte count matches the file's UTF-8 size.
            var json = System.Text.Json.JsonSerializer.Serialize(candidate.Payload, ExportJsonOptions);
            var bytes = System.Text.Encoding.UTF8.GetByteCount(json);
            // The budget stops at the first candidate that would overflow it. With maxBytes 1024
            // and candidates of 600 and 500 bytes, the first is written (total 600), 600 + 500 =
            // 1100 > 1024 ends the loop, and later, smaller candidates are not tried.
            if (totalBytes + bytes > maxBytes)
            {
                truncationReason = $"maxBytes {maxBytes} reached.";
                break;
            }

            var relativePath = candidate.RelativePath;
            // The relative path is joined to the workspace root and normalized, and the
            // workspace's ContainsPath check decides whether it may be written. A rejected path is
            // noted in limitations and skipped without counting toward files or bytes.
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(workspace.RootPath, relativePath));
            if (!workspace.ContainsPath(fullPath))
            {
                limitations.Add($"Skipped unsafe evidence export path '{relativePath}'.");
                continue;
            }

            // Missing parent folders (for example runs/<run>/results) are created before the
            // write.
            var directory = System.IO.Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory) && !_fileSystem.DirectoryExists(directory))
            {
                _fileSystem.CreateDirectory(directory);
            }

            // The pin comes after the write, so if WriteAllText throws, the operation document is
            // not pinned and the exception leaves the handler.
            _fileSystem.WriteAllText(fullPath, json);
            operations.PinOperationDocument(candidate.Collection, candidate.Key, $"Evidence exported to {relativePath}");
            totalBytes += bytes;
            files.Add(new RemoteOpsPipelineExecutionEvidenceExportFile(
                candidate.Kind,
                candidate.Collection,
                candidate.Key,
                relativePath,
                bytes,
                candidate.RunId,
                candidate.PipelineId,
                candidate.ExtractorId,
                candidate.ResultId));
        }

        // Remaining is max(0, selected - skip - written): 30 selected, skip=10 and 15 written
        // gives 5. The truncated flag is set when a cap stopped the loop or when skip + written <
        // selected. Candidates skipped for their path therefore show up as remaining.
        return new RemoteOpsPipelineExecutionEvidenceExportResult(
            workspace.Name,
            workspace.RootPath,
            true,
            true,
            exportedAt,
            selected.Length,
            files.Count,
            Math.Max(0, selected.Length - skip - files.Count),
            files.Count,
            totalBytes,
            truncationReason is not null || skip + files.Count < selected.Length,
            truncationReason,
            files,
            limitations);
    }

    /// <summary>
    /// Used only when preflightReady/preflightReadyOnly or blocked/blockedOnly is given. It runs
    /// one preflight per pipeline and keeps those matching every flag that was supplied.
    /// </summary>
    private Talletix.Semantics.Pipelines.PipelineRecord[] ApplyPreflightFilters(
        Talletix.Semantics.Pipelines.PipelineRecord[] pipelines,
        System.Text.Json.JsonElement? parameters)
    {
        // Because of ??, a present "preflightReady" (true or false) hides "preflightReadyOnly",
        // and likewise for "blocked" and "blockedOnly".
        var preflightReady = GetOptionalBoolParam(parameters, "preflightReady")
            ?? GetOptionalBoolParam(parameters, "preflightReadyOnly");
        var blocked = GetOptionalBoolParam(parameters, "blocked")
            ?? GetOptionalBoolParam(parameters, "blockedOnly");
        // With neither flag given, the array is returned as is and no preflight is run.
        if (preflightReady is null && blocked is null)
        {
            return pipelines;
        }

        return pipelines.Where(pipeline =>
        {
            var report = _pipelines.Preflight(pipeline.Id);
            if (preflightReady.HasValue && report.PreflightReady != preflightReady.Value)
            {
                return false;
            }

            // blocked=true keeps pipelines with at least one blocker and blocked=false keeps those
            // with none. Combined with preflightReady, both conditions must hold.
            var hasBlockers = report.Blockers.Count > 0;
            if (blocked.HasValue && hasBlockers != blocked.Value)
            {
                return false;
            }

            return true;
        }).ToArray();
    }

    /// <summary>
    /// Guard called by every public handler. It throws error code -32004, with data
    /// workspaceOpen=false, when no workspace is open.
    /// </summary>
    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is not null)
        {
            return;
        }

        throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false });
    }

    /// <summary>
    /// Lazy filter over pipeline records. Because it is an iterator, the parameter reads below run
    /// when enumeration starts, not when it is called. A blank or whitespace filter is ignored, and
    /// an item must pass every given filter.
    /// </summary>
    private static IEnumerable<Talletix.Semantics.Pipelines.PipelineRecord> ApplyFilters(
        IEnumerable<Talletix.Semantics.Pipelines.PipelineRecord> source,
        System.Text.Json.JsonElement? parameters)
    {
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        var status = RemoteOpsParameterReader.GetStringParam(parameters, "status");
        var tag = RemoteOpsParameterReader.GetStringParam(parameters, "tag");
        var stageKind = RemoteOpsParameterReader.GetStringParam(parameters, "stageKind");
        var extractorId = RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var destinationId = RemoteOpsParameterReader.GetStringParam(parameters, "destinationId");
        var origin = RemoteOpsParameterReader.GetStringParam(parameters, "origin");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");

        foreach (var item in source)
        {
            // Id, workflow, status and origin are exact case-insensitive matches, not substring
            // matches. Only search does substring matching.
            if (!string.IsNullOrWhiteSpace(id) && !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(workflow) && !string.Equals(item.WorkflowName, workflow, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(status) && !string.Equals(item.Status, status, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Tag, stage kind, extractor and destination filters pass when any tag or any stage
            // matches.
            if (!string.IsNullOrWhiteSpace(tag) && !item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(stageKind) && !item.Stages.Any(stage => string.Equals(stage.Kind, stageKind, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(extractorId) && !item.Stages.Any(stage => string.Equals(stage.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(destinationId) && !item.Stages.Any(stage => string.Equals(stage.DestinationId, destinationId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(origin) && !string.Equals(item.OriginKind, origin, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Search is checked last, since it scans many fields of the record and of every stage.
            if (!MatchesSearch(item, search))
            {
                continue;
            }

            yield return item;
        }
    }

    /// <summary>
    /// Case-insensitive substring search over the pipeline's id, label, description, workflow and
    /// tags, and over many stage fields. The needle is trimmed first, so " ship " matches a label
    /// "Shipping".
    /// </summary>
    private static bool MatchesSearch(Talletix.Semantics.Pipelines.PipelineRecord item, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        var needle = search.Trim();
        return Contains(item.Id, needle)
            || Contains(item.Label, needle)
            || Contains(item.Description, needle)
            || Contains(item.WorkflowName, needle)
            || item.Tags.Any(tag => Contains(tag, needle))
            || item.Stages.Any(stage => Contains(stage.Id, needle) || Contains(stage.Label, needle) || Contains(stage.Kind, needle)
                || Contains(stage.ExtractorId, needle) || Contains(stage.DestinationId, needle) || Contains(stage.QueueName, needle)
                || Contains(stage.CollectionName, needle) || Contains(stage.IndexName, needle) || Contains(stage.Target, needle));
    }

    /// <summary>
    /// Returns null when the parameter is missing or JSON null and the value for true/false
    /// literals. Anything else, including the string "true", throws invalid params naming the
    /// field.
    /// </summary>
    private static bool? GetOptionalBoolParam(System.Text.Json.JsonElement? parameters, string name)
    {
        var value = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (value is null || !value.Value.TryGetProperty(name, out var property) || property.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        if (property.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
        {
            return property.GetBoolean();
        }

        throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", new { field = name });
    }

    /// <summary>
    /// For a null value, the lifted comparison null &gt;= 0 is false, so null fields never match a
    /// search.
    /// </summary>
    private static bool Contains(string? value, string needle) => value?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Builds the execution preview request. Each numeric limit is read with its own range:
    /// timeoutMs 1000 to 300000, maxItems 0 to 5000, maxSamples 0 to 25, sample bytes 128 to 16384,
    /// evidence bytes 128 to 32768, diagnostics 1 to 1000, pages and sections 0 to 1000.
    /// CreateExecutionStartRequest repeats these ranges.
    /// </summary>
    private static Talletix.Data.ExtractorPipelineExecutionPreviewRequest CreateExecutionPreviewRequest(
        System.Text.Json.JsonElement? parameters)
        => new(
            RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationCollection"),
            RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "timeoutMs", 1000, 300000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxItems", 0, 5000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSamples", 0, 25),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSampleBytes", 128, 16384),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxEvidenceBytes", 128, 32768),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxDiagnostics", 1, 1000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxPages", 0, 1000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSections", 0, 1000),
            ReadNullableBool(parameters, "requireTraversalComplete"),
            ReadElement(parameters, "input"),
            ReadElement(parameters, "inputs"),
            RemoteOpsParameterReader.GetStringParam(parameters, "workflowRunStrategy"),
            RemoteOpsParameterReader.GetStringParam(parameters, "workflowRunId"));

    /// <summary>
    /// Builds the shared authoring request, where the first name of each pair wins: id over
    /// pipelineId, label over name, workflow over workflowName. The optional bounds object and full
    /// pipeline object are parsed by the helpers below.
    /// </summary>
    private static Talletix.Data.PipelineAuthoringDraftRequest CreateAuthoringDraftRequest(
        System.Text.Json.JsonElement? parameters)
        => new(
            RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "validatorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "mapperId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "label") ?? RemoteOpsParameterReader.GetStringParam(parameters, "name"),
            RemoteOpsParameterReader.GetStringParam(parameters, "description"),
            RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName"),
            ReadAuthoringBounds(parameters),
            RemoteOpsParameterReader.GetStringParam(parameters, "expectedHash"),
            ReadPipelineDefinition(parameters));

    /// <summary>
    /// Returns null when "bounds" is missing or null and rejects any non-object value. Each inner
    /// limit is read by GetNullableInt, so error messages name paths such as bounds.maxItems.
    /// </summary>
    private static Talletix.Data.PipelineAuthoringBounds? ReadAuthoringBounds(System.Text.Json.JsonElement? parameters)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (root is null || !root.Value.TryGetProperty("bounds", out var bounds) || bounds.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
        {
            return null;
        }

        if (bounds.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'bounds' must be an object.", new { field = "bounds" });
        }

        return new Talletix.Data.PipelineAuthoringBounds(
            GetNullableInt(bounds, "maxItems"),
            GetNullableInt(bounds, "maxConcurrency"),
            GetNullableInt(bounds, "stopAfterFailures"));
    }

    /// <summary>
    /// A missing or null "pipeline" gives null. An object is deserialized with the serializer's
    /// default options rather than ExportJsonOptions, so property names must match the definition's
    /// members case-sensitively.
    /// </summary>
    private static Talletix.Semantics.Pipelines.PipelineDefinition? ReadPipelineDefinition(System.Text.Json.JsonElement? parameters)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (root is null || !root.Value.TryGetProperty("pipeline", out var pipeline) || pipeline.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
        {
            return null;
        }

        if (pipeline.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'pipeline' must be an object.", new { field = "pipeline" });
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Talletix.Semantics.Pipelines.PipelineDefinition>(pipeline);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // The deserializer's message is put into the invalid-params error so the caller can
            // see which member failed.
            throw RemoteOpsParameterReader.InvalidParams($"Parameter 'pipeline' is not a valid pipeline object: {ex.Message}", new { field = "pipeline" });
        }
    }

    /// <summary>
    /// Accepts only JSON numbers that fit an Int32. Values such as 1.5, 3000000000 or the string
    /// "5" throw invalid params naming bounds.&lt;name&gt;. Missing or null values give null.
    /// </summary>
    private static int? GetNullableInt(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind is System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
        {
            return null;
        }

        if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var result))
        {
            return result;
        }

        throw RemoteOpsParameterReader.InvalidParams($"Parameter 'bounds.{name}' must be an integer.", new { field = $"bounds.{name}" });
    }

    /// <summary>
    /// Maps authoring errors: Conflict becomes error code -32008 and every other kind becomes
    /// invalid params, with the exception's data object kept.
    /// </summary>
    private static RemoteOpsRpcException ToRemoteOpsException(Talletix.Services.PipelineAuthoringException ex)
        => ex.Kind == Talletix.Services.PipelineAuthoringErrorKind.Conflict
            ? new RemoteOpsRpcException(-32008, ex.Message, ex.DataObject)
            : RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject);

    /// <summary>
    /// Overload with the same mapping for execution errors, used by the lifecycle, downstream and
    /// control handlers.
    /// </summary>
    private static RemoteOpsRpcException ToRemoteOpsException(Talletix.Data.PipelineExecutionException ex)
        => ex.Kind == Talletix.Data.PipelineExecutionErrorKind.Conflict
            ? new RemoteOpsRpcException(-32008, ex.Message, ex.DataObject)
            : RemoteOpsParameterReader.InvalidParams(ex.Message, ex.DataObject);

    /// <summary>
    /// Start request. It has the same fields and ranges as the preview request plus a required
    /// previewHash, confirm (default false) and a required idempotencyKey, though its constructor
    /// takes them in a different order.
    /// </summary>
    private static Talletix.Data.ExtractorPipelineExecutionStartRequest CreateExecutionStartRequest(
        System.Text.Json.JsonElement? parameters)
        => new(
            RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "previewHash"),
            RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "destinationCollection"),
            RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "timeoutMs", 1000, 300000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxItems", 0, 5000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSamples", 0, 25),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSampleBytes", 128, 16384),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxEvidenceBytes", 128, 32768),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxDiagnostics", 1, 1000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxPages", 0, 1000),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSections", 0, 1000),
            ReadNullableBool(parameters, "requireTraversalComplete"),
            ReadElement(parameters, "input"),
            ReadElement(parameters, "inputs"),
            RemoteOpsParameterReader.GetStringParam(parameters, "workflowRunStrategy"),
            RemoteOpsParameterReader.GetStringParam(parameters, "workflowRunId"),
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "idempotencyKey"));

    /// <summary>
    /// Returns a cloned copy of a present, non-null property. The clone stays valid after the
    /// document behind the parameters is disposed, which the input/inputs elements need once they
    /// are held in the request.
    /// </summary>
    private static System.Text.Json.JsonElement? ReadElement(System.Text.Json.JsonElement? parameters, string name)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        return root is not null && root.Value.TryGetProperty(name, out var property) && property.ValueKind is not System.Text.Json.JsonValueKind.Null
            ? property.Clone()
            : null;
    }

    /// <summary>
    /// Same rules as GetOptionalBoolParam, written as a throw expression: missing or null gives
    /// null, true/false gives the value, and anything else is invalid params.
    /// </summary>
    private static bool? ReadNullableBool(System.Text.Json.JsonElement? parameters, string name)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (root is null || !root.Value.TryGetProperty(name, out var property) || property.ValueKind is System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? property.GetBoolean()
            : throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", new { field = name });
    }

    /// <summary>
    /// Yields one candidate per stored run that passes the filters. The collection is listed in
    /// ascending updatedAt order, and each document key is treated as a run id and resolved through
    /// the execution service.
    /// </summary>
    private IEnumerable<PipelineExecutionEvidenceExportCandidate> CreateRunEvidenceCandidates(
        Talletix.Data.IOperationsRepository operations,
        DateTimeOffset exportedAt,
        bool includeOperationDetail,
        string? runId,
        string? pipelineId,
        string? extractorId,
        string? status)
    {
        // The collection is counted first so that the listing asks for exactly that many
        // documents, capped at MaxSkip.
        var operationCount = operations.CountDocuments("pipeline-execution-runs");
        var documents = operations.ListDocuments(
            "pipeline-execution-runs",
            0,
            Math.Min(operationCount, MaxSkip),
            "updatedAt",
            ascending: true);
        foreach (var document in documents)
        {
            // A run whose status lookup fails yields null and is skipped, so one unreadable run
            // does not stop the export.
            var run = TryGetPipelineExecutionStatus(document.Key);
            if (run is null || !MatchesPipelineExecution(run, runId, pipelineId, extractorId, status))
            {
                continue;
            }

            // The run id is sanitized into one folder name: "run 42/a" becomes run_42_a, giving
            // evidence/pipeline-execution/runs/run_42_a/run.json.
            var relativePath = CombineEvidenceRelative(EvidenceRoot, "runs", SafeEvidenceSegment(run.RunId), "run.json");
            // The payload carries a schema tag, the export time, the source collection and key,
            // and the run status. The operation member holds only metadata (collection, key,
            // timestamps), is null unless detail was requested, and is then dropped on write.
            yield return new PipelineExecutionEvidenceExportCandidate(
                "run",
                "pipeline-execution-runs",
                document.Key,
                relativePath,
                new
                {
                    schema = "talletix.pipelineExecutionEvidence.run.v1",
                    exportedAt,
                    collection = "pipeline-execution-runs",
                    key = document.Key,
                    run,
                    operation = includeOperationDetail ? new { document.Collection, document.Key, document.CreatedAt, document.UpdatedAt } : null
                },
                run.RunId,
                run.PipelineId,
                run.ExtractorId,
                run.ResultId);
        }
    }

    /// <summary>
    /// Yields result candidates in the same way. The resultId filter is checked against the
    /// document key before any lookup, so non-matching documents cost no service call.
    /// </summary>
    private IEnumerable<PipelineExecutionEvidenceExportCandidate> CreateResultEvidenceCandidates(
        Talletix.Data.IOperationsRepository operations,
        DateTimeOffset exportedAt,
        bool includeOperationDetail,
        string? runId,
        string? resultId,
        string? pipelineId,
        string? extractorId,
        string? status)
    {
        var operationCount = operations.CountDocuments("pipeline-execution-results");
        var documents = operations.ListDocuments(
            "pipeline-execution-results",
            0,
            Math.Min(operationCount, MaxSkip),
            "updatedAt",
            ascending: true);
        foreach (var document in documents)
        {
            if (!MatchesRequested(resultId, document.Key))
            {
                continue;
            }

            // Unwraps the detail's item. A failed lookup or a detail with Found=false gives null
            // and the document is skipped.
            var result = TryGetPipelineExecutionResult(document.Key)?.Item;
            if (result is null || !MatchesPipelineExecutionResult(result, runId, pipelineId, extractorId, status))
            {
                continue;
            }

            // The file name prefers the extractor id, then the result id, then "result", and is
            // then sanitized: an extractor "Invoice Parser" gives
            // runs/<run>/results/Invoice_Parser.json.
            var fileName = TrimToEvidenceSegment(result.ExtractorId) ?? TrimToEvidenceSegment(result.ResultId) ?? "result";
            var relativePath = CombineEvidenceRelative(EvidenceRoot, "runs", SafeEvidenceSegment(result.RunId), "results", $"{SafeEvidenceSegment(fileName)}.json");
            yield return new PipelineExecutionEvidenceExportCandidate(
                "result",
                "pipeline-execution-results",
                document.Key,
                relativePath,
                new
                {
                    schema = "talletix.pipelineExecutionEvidence.result.v1",
                    exportedAt,
                    collection = "pipeline-execution-results",
                    key = document.Key,
                    result,
                    operation = includeOperationDetail ? new { document.Collection, document.Key, document.CreatedAt, document.UpdatedAt } : null
                },
                result.RunId,
                result.PipelineId,
                result.ExtractorId,
                result.ResultId);
        }
    }

    /// <summary>
    /// Turns a PipelineExecutionException into null so that export can skip runs that can't be
    /// read.
    /// </summary>
    private Talletix.Data.ExtractorPipelineExecutionStatusResult? TryGetPipelineExecutionStatus(string runId)
    {
        try
        {
            return _pipelineExecution.GetStatus(runId);
        }
        catch (Talletix.Data.PipelineExecutionException)
        {
            return null;
        }
    }

    /// <summary>
    /// Also returns null when the service reports the result as not found, so callers need only one
    /// null check.
    /// </summary>
    private Talletix.Data.PipelineExecutionResultDetail? TryGetPipelineExecutionResult(string resultId)
    {
        try
        {
            var detail = _pipelineExecution.GetResult(resultId);
            return detail.Found ? detail : null;
        }
        catch (Talletix.Data.PipelineExecutionException)
        {
            return null;
        }
    }

    /// <summary>
    /// All four filters must pass. A blank filter matches anything (see MatchesRequested).
    /// </summary>
    private static bool MatchesPipelineExecution(
        Talletix.Data.ExtractorPipelineExecutionStatusResult run,
        string? runId,
        string? pipelineId,
        string? extractorId,
        string? status)
        => MatchesRequested(runId, run.RunId)
            && MatchesRequested(pipelineId, run.PipelineId)
            && MatchesRequested(extractorId, run.ExtractorId)
            && MatchesRequested(status, run.Status);

    private static bool MatchesPipelineExecutionResult(
        Talletix.Data.PipelineExecutionResultSummary result,
        string? runId,
        string? pipelineId,
        string? extractorId,
        string? status)
        => MatchesRequested(runId, result.RunId)
            && MatchesRequested(pipelineId, result.PipelineId)
            && MatchesRequested(extractorId, result.ExtractorId)
            && MatchesRequested(status, result.Status);

    /// <summary>
    /// A blank request matches anything. Otherwise the trimmed request must equal the value
    /// case-insensitively, and the value itself is not trimmed.
    /// </summary>
    private static bool MatchesRequested(string? requested, string actual)
        => string.IsNullOrWhiteSpace(requested) || string.Equals(actual, requested.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims slashes from each part, turns backslashes into forward slashes and drops empty parts
    /// before joining with '/': ("evidence/", "runs\\x", "") gives "evidence/runs/x".
    /// </summary>
    private static string CombineEvidenceRelative(params string[] parts)
        => string.Join('/', parts.Select(part => part.Trim('/').Replace('\\', '/')).Where(part => part.Length > 0));

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_' (char.IsLetterOrDigit accepts Unicode letters) and
    /// turns every other character into '_'. The result is cut at 120 characters, and input that is
    /// empty after trimming gives "unknown".
    /// </summary>
    private static string SafeEvidenceSegment(string value)
    {
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, 120));
        foreach (var character in value.Trim())
        {
            if (char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            {
                builder.Append(character);
            }
            else
            {
                builder.Append('_');
            }

            if (builder.Length >= 120)
            {
                break;
            }
        }

        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    /// <summary>
    /// Trims the value, or returns null when it is blank so the caller's ?? chain moves on to the
    /// next choice.
    /// </summary>
    private static string? TrimToEvidenceSegment(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// One exportable document: the kind and keys used for sorting, the target path under the
    /// workspace, the payload to serialize, and the identifiers copied into the export file entry.
    /// </summary>
    private sealed record PipelineExecutionEvidenceExportCandidate(
        string Kind,
        string Collection,
        string Key,
        string RelativePath,
        object Payload,
        string? RunId,
        string? PipelineId,
        string? ExtractorId,
        string? ResultId);
}
