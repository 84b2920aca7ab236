/*
 * Serves the read-only mapper RPC methods against the current workspace. Each public method first
 * rejects unknown parameter names, then requires an open workspace, then reads or validates
 * through the mapper service and copies the workspace facts into its own result record. Listing
 * filters the mapper summaries with optional case-insensitive criteria, then sorts and pages them.
 * Lookup and sample transform share ReadMapperReference, so both accept either a mapper id or a
 * pipeline and stage pair. TransformSample hands a size-checked copy of the caller's JSON to the
 * service along with item and diagnostic caps, and returns the service's result as it comes back.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;
using Talletix.Semantics.Pipelines;

namespace Talletix.RemoteOps;

/// <summary>
/// Read-only pipeline mapper methods (workspace.mappers.*); the sample transform runs the mapper on a
/// caller-supplied payload and stores nothing.
/// </summary>
public sealed class RemoteOpsMapperHandler
{
    /// <summary>
    /// Paging bounds for ListMappers and ValidateMappers: take defaults to 100 and is capped at
    /// 1000, and skip runs from 0 to one million.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    private const int MaxSkip = 1_000_000;
    /// <summary>
    /// Caps for TransformSample: maxItems and maxDiagnostics both default to 100 and are held to
    /// 1..1000 and 1..250, and the raw sample text may be at most 64 KiB of UTF-8.
    /// </summary>
    private const int MaxSampleItems = 1000;
    private const int MaxSampleDiagnostics = 250;
    private const int MaxSampleBytes = 64 * 1024;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IPipelineMapperService _mappers;

    public RemoteOpsMapperHandler(IMcpWorkspaceServices workspaceServices, IPipelineMapperService mappers)
    {
        _workspaceServices = workspaceServices;
        _mappers = mappers;
    }

    public RemoteOpsMapperInventoryResult ListMappers(JsonElement? parameters)
    {
        // The aliases mapperId, workflowName, pipelineReadyOnly and blockedOnly are accepted here
        // and resolved in ApplyFilters, with the primary name read first.
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "id", "mapperId", "pipelineId", "stageId", "workflow", "workflowName", "mode",
            "pipelineReady", "pipelineReadyOnly", "blocked", "blockedOnly", "schemaPath", "search");
        EnsureWorkspace();

        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var read = _mappers.ReadCurrentWorkspace();
        // Materialised once because the array is used twice: its length is the filtered total, and
        // it is the source of the page.
        var filtered = ApplyFilters(read.Mappers, parameters).ToArray();
        // Ordered after filtering and before paging so pages are stable over an unchanged manifest.
        var page = filtered
            .OrderBy(item => item.PipelineId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.StageId, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .ToArray();

        // read.MapperCount is the unfiltered total and filtered.Length is the total after filters.
        // The more-pages flag is computed in long; for example, 250 filtered items with skip 200
        // and take 100 give a page of 50, and 200 + 50 < 250 is false, so no further page is
        // reported.
        return new RemoteOpsMapperInventoryResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            read.GeneratedAt,
            read.MapperCount,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            read.PipelineReadyCount,
            read.Diagnostics,
            page);
    }

    /// <summary>
    /// "id"/"mapperId" wins over the pipelineId + stageId pair; a miss is Found = false, not an error.
    /// </summary>
    public RemoteOpsMapperDetailResult GetMapper(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "mapperId", "pipelineId", "stageId");
        EnsureWorkspace();

        // Throws invalid params unless an id or both pipelineId and stageId are given, so the
        // predicate below always has something to compare.
        var (id, pipelineId, stageId) = ReadMapperReference(parameters);
        var read = _mappers.ReadCurrentWorkspace();
        // When an id is present the pair is ignored even if it is also sent. Matching is
        // case-insensitive, and the first match in the order the read returns wins.
        var found = read.Mappers.FirstOrDefault(mapper => id is not null
            ? string.Equals(mapper.Id, id, StringComparison.OrdinalIgnoreCase)
            : string.Equals(mapper.PipelineId, pipelineId, StringComparison.OrdinalIgnoreCase) &&
              string.Equals(mapper.StageId, stageId, StringComparison.OrdinalIgnoreCase));
        // A miss gives Found false rather than an exception. The echoed key is the id, or
        // pipelineId and stageId joined by a colon, e.g. orders:normalize for pipelineId orders
        // and stageId normalize.
        return new RemoteOpsMapperDetailResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            found is not null,
            id ?? (pipelineId is not null && stageId is not null ? pipelineId + ":" + stageId : null),
            found,
            read.Diagnostics);
    }

    public RemoteOpsMapperValidationResult ValidateMappers(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        EnsureWorkspace();

        // take is bounded by MaxPageSize before it reaches the validation service; the issue list
        // in the result is whatever the service returns for it.
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var result = _mappers.ValidateCurrentWorkspace(take);
        return new RemoteOpsMapperValidationResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.MapperCount,
            result.PipelineReadyCount,
            result.Diagnostics,
            result.Issues);
    }

    /// <summary>
    /// "sample" wins over its alias "payload"; a sample larger than 64 KiB is rejected with -32009.
    /// </summary>
    public PipelineMapperSampleTransformResult TransformSample(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "id", "mapperId", "pipelineId", "stageId", "sample", "payload", "maxItems", "maxDiagnostics", "includeOutputSample");
        EnsureWorkspace();

        // With no params object there can be no sample, so this raises the same error as a missing
        // sample property.
        var parameterObject = RemoteOpsParameterReader.GetParamsObject(parameters)
            ?? throw RemoteOpsParameterReader.InvalidParams("Parameter 'sample' is required.", new { parameter = "sample" });
        // sample is looked up first, so payload is used only when sample is absent; a sample that
        // is JSON null still counts as present here.
        var sample = parameterObject.TryGetProperty("sample", out var sampleValue)
            ? sampleValue
            : parameterObject.TryGetProperty("payload", out var payloadValue)
                ? payloadValue
                : throw RemoteOpsParameterReader.InvalidParams("Parameter 'sample' is required.", new { parameter = "sample" });
        // The size is the UTF-8 byte count of the raw JSON text, whitespace included. It is
        // checked before the mapper reference is read, so an oversized sample is reported even
        // when the reference is also invalid.
        var sampleBytes = System.Text.Encoding.UTF8.GetByteCount(sample.GetRawText());
        if (sampleBytes > MaxSampleBytes)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.PayloadTooLarge, "Mapper sample is too large.", new { bytes = sampleBytes, maxBytes = MaxSampleBytes });
        }

        var (id, pipelineId, stageId) = ReadMapperReference(parameters);
        var maxItems = RemoteOpsParameterReader.GetIntParam(parameters, "maxItems", 100, 1, MaxSampleItems);
        var maxDiagnostics = RemoteOpsParameterReader.GetIntParam(parameters, "maxDiagnostics", 100, 1, MaxSampleDiagnostics);
        // Clone detaches the sample from the request's JsonDocument so it stays usable after the
        // request's document is gone. The same per-call item and diagnostic caps go into both the
        // request and the options.
        return _mappers.TransformSample(
            new PipelineMapperSampleTransformRequest(
                id!,
                pipelineId!,
                stageId!,
                sample.Clone(),
                maxItems,
                maxDiagnostics,
                RemoteOpsParameterReader.GetBoolParam(parameters, "includeOutputSample", true)),
            new PipelineMapperSampleTransformOptions(MaxSampleBytes, MaxSampleBytes, maxItems, maxDiagnostics));
    }

    /// <summary>
    /// Shared by GetMapper and TransformSample. id falls back to mapperId; pipelineId and stageId
    /// are read even when an id is present and are returned as they are.
    /// </summary>
    private static (string? Id, string? PipelineId, string? StageId) ReadMapperReference(JsonElement? parameters)
    {
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "mapperId");
        var pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        var stageId = RemoteOpsParameterReader.GetStringParam(parameters, "stageId");
        if (id is null && (pipelineId is null || stageId is null))
        {
            throw RemoteOpsParameterReader.InvalidParams("Provide 'id' (or 'mapperId') or both 'pipelineId' and 'stageId'.", new { parameter = "id" });
        }

        return (id, pipelineId, stageId);
    }

    /// <summary>
    /// Every public method calls this after its parameter-name check; the error data carries
    /// workspaceOpen = false.
    /// </summary>
    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });
        }
    }

    /// <summary>
    /// Each criterion is optional: a null filter passes every item, and the criteria that are given
    /// must all hold. Aliases resolve with the primary name first, e.g. workflow over workflowName.
    /// </summary>
    private static IEnumerable<PipelineMapperSummary> ApplyFilters(IEnumerable<PipelineMapperSummary> source, JsonElement? parameters)
    {
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "mapperId");
        var pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        var stageId = RemoteOpsParameterReader.GetStringParam(parameters, "stageId");
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        var mode = RemoteOpsParameterReader.GetStringParam(parameters, "mode");
        var schemaPath = RemoteOpsParameterReader.GetStringParam(parameters, "schemaPath");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        var pipelineReady = GetOptionalBoolParam(parameters, "pipelineReady") ?? GetOptionalBoolParam(parameters, "pipelineReadyOnly");
        var blocked = GetOptionalBoolParam(parameters, "blocked") ?? GetOptionalBoolParam(parameters, "blockedOnly");

        // schemaPath matches when either the input or the output endpoint has that path. blocked
        // compares against ErrorCount > 0, so blocked: false keeps only mappers with no errors.
        // search is a case-insensitive substring test over id, pipeline, stage, label,
        // description, workflow name and every required field, with null values skipped.
        return source.Where(item =>
            Matches(item.Id, id) &&
            Matches(item.PipelineId, pipelineId) &&
            Matches(item.StageId, stageId) &&
            Matches(item.WorkflowName, workflow) &&
            Matches(item.Mode, mode) &&
            (schemaPath is null || Matches(item.InputEndpoint?.SchemaPath, schemaPath) || Matches(item.OutputEndpoint?.SchemaPath, schemaPath)) &&
            (pipelineReady is null || item.PipelineReady == pipelineReady.Value) &&
            (blocked is null || (item.ErrorCount > 0) == blocked.Value) &&
            (search is null || new[] { item.Id, item.PipelineId, item.StageId, item.Label, item.Description, item.WorkflowName }
                .Concat(item.RequiredFields)
                .Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)));
    }

    /// <summary>
    /// Exact case-insensitive equality; a null value never matches a non-null filter.
    /// </summary>
    private static bool Matches(string? value, string? filter) =>
        filter is null || string.Equals(value, filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both an absent property and an explicit JSON null give null. This lets "pipelineReady": null
    /// fall through to pipelineReadyOnly, and otherwise means no filter.
    /// </summary>
    private static bool? GetOptionalBoolParam(JsonElement? parameters, string name)
    {
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } obj ||
            !obj.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return RemoteOpsParameterReader.GetBoolParam(parameters, name);
    }
}
