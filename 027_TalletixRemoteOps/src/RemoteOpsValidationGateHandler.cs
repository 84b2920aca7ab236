/*
 * Serves four read-only remote operations over the pipeline validation gate registry: listing
 * gates, fetching one gate, validating the gate manifest, and checking a sample payload against a
 * gate. Each public method first rejects parameter names outside its own allowed set and then
 * requires an open workspace. It then reads typed parameters through RemoteOpsParameterReader and
 * delegates to IPipelineValidationGateService. Listing filters the service's catalog in memory
 * through ApplyFilters, then sorts and pages it; the other calls pass their lookup or limits
 * straight to the service. No state is kept between calls beyond the two injected services.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Pipelines;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Handles read-only remote validation gate registry requests.
/// </summary>
public sealed class RemoteOpsValidationGateHandler
{
    /// <summary>
    /// Default page size for listing and validation, also reused as the default maxDiagnostics for
    /// sample checks (within that parameter's 1..250 range).
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    /// <summary>
    /// Upper bound on skip, so a list request cannot ask to step past more than a million filtered
    /// gates.
    /// </summary>
    private const int MaxSkip = 1_000_000;
    private const int MaxSampleDiagnostics = 250;
    /// <summary>
    /// Consulted only to confirm that a workspace is open; all gate data comes from
    /// _validationGates.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IPipelineValidationGateService _validationGates;

    /// <summary>
    /// Initializes a new remote ops validation gate handler.
    /// </summary>
    public RemoteOpsValidationGateHandler(
        IMcpWorkspaceServices workspaceServices,
        IPipelineValidationGateService validationGates)
    {
        _workspaceServices = workspaceServices;
        _validationGates = validationGates;
    }

    /// <summary>
    /// Lists manifest-backed ContentSchma validation gate summaries.
    /// </summary>
    public RemoteOpsValidationGateInventoryResult ListGates(JsonElement? parameters)
    {
        // Both spellings of each aliased filter are allowed because ApplyFilters reads either one,
        // with the first name taking precedence when both are sent.
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
        [
            "skip",
            "take",
            "id",
            "gateId",
            "pipelineId",
            "stageId",
            "workflow",
            "workflowName",
            "pipelineReady",
            "pipelineReadyOnly",
            "blocked",
            "blockedOnly",
            "ruleType",
            "schemaPath",
            "search"
        ]);
        // Unknown-parameter checks run before the workspace check, so a misnamed parameter is
        // reported even when no workspace is open.
        EnsureWorkspace();

        // Skip is bounded by the reader to 0..MaxSkip, and take to at most MaxPageSize with
        // DefaultPageSize when absent.
        int skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, minValue: 0, maxValue: MaxSkip);
        int take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        PipelineValidationGateReadResult catalog = _validationGates.ReadCurrentWorkspace();
        // Materialised once so filtered.Length can report the total match count and the lazy
        // filter, including its boolean parameter validation, runs exactly here.
        PipelineValidationGateSummary[] filtered = ApplyFilters(catalog.Gates, parameters).ToArray();
        // Gates are sorted case-insensitively by pipeline id, then stage id, so pages come back in
        // a repeatable order across calls.
        PipelineValidationGateSummary[] page = filtered
            .OrderBy(item => item.PipelineId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.StageId, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .ToArray();

        // The hasMore flag is true when items remain after this page; for example, with 250
        // matches, skip 100 and take 100 gives 200 < 250 (true), while skip 200 gives a 50-item
        // page and 250 < 250 (false).
        return new RemoteOpsValidationGateInventoryResult(
            catalog.WorkspaceName,
            catalog.WorkspacePath,
            catalog.WorkspaceOpen,
            catalog.ManifestExists,
            catalog.ManifestPath,
            catalog.GeneratedAt,
            catalog.GateCount,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            catalog.PipelineReadyCount,
            catalog.Diagnostics,
            page);
    }

    /// <summary>
    /// Returns one manifest-backed ContentSchma validation gate with diagnostics.
    /// </summary>
    public RemoteOpsValidationGateDetailResult GetGate(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["id", "gateId", "pipelineId", "stageId"]);
        EnsureWorkspace();

        // When both "id" and "gateId" are sent, "id" wins; "gateId" is read only if "id" yields
        // null.
        string? gateId = RemoteOpsParameterReader.GetStringParam(parameters, "id") ??
                         RemoteOpsParameterReader.GetStringParam(parameters, "gateId");
        string? pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        string? stageId = RemoteOpsParameterReader.GetStringParam(parameters, "stageId");
        // A gate id, when present, drives the lookup on its own; pipelineId and stageId are then
        // ignored for finding the gate.
        PipelineValidationGateSummary? gate = gateId is not null
            ? _validationGates.GetGate(gateId)
            : _validationGates.GetGate(pipelineId, stageId);
        // The catalog is read separately from the lookup to supply workspace metadata and manifest
        // diagnostics for the response, even when no gate was found.
        PipelineValidationGateReadResult catalog = _validationGates.ReadCurrentWorkspace();
        // Echoes the requested identity back to the caller: the gate id if given, otherwise
        // "pipeline:stage" only when both parts are present (pipelineId "ingest", stageId "parse"
        // gives "ingest:parse"), else an empty string.
        string fallbackGateId = gateId ?? (pipelineId is not null && stageId is not null
            ? pipelineId + ":" + stageId
            : string.Empty);
        // The found flag is derived solely from whether the service returned a gate.
        return new RemoteOpsValidationGateDetailResult(
            catalog.WorkspaceName,
            catalog.WorkspacePath,
            catalog.WorkspaceOpen,
            catalog.ManifestExists,
            catalog.ManifestPath,
            gate is not null,
            fallbackGateId,
            gate,
            catalog.Diagnostics);
    }

    /// <summary>
    /// Validates the current gate manifest without running a pipeline.
    /// </summary>
    public RemoteOpsValidationGateValidationResult ValidateGates(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["take"]);
        EnsureWorkspace();

        // Take is handed to the service's manifest validation; the handler does not trim the
        // returned issues itself.
        int take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        PipelineValidationGateValidationResult result = _validationGates.ValidateCurrentWorkspace(take);
        return new RemoteOpsValidationGateValidationResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.GateCount,
            result.PipelineReadyCount,
            result.Diagnostics,
            result.Issues);
    }

    /// <summary>
    /// Checks a sample against the current manifest schema and item key rules.
    /// </summary>
    public PipelineValidationSampleCheckResult CheckSample(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "id",
            "gateId",
            "pipelineId",
            "stageId",
            "sample",
            "payload",
            "maxDiagnostics"
        ]);
        EnsureWorkspace();

        // The raw parameter object is needed here because the sample is an arbitrary JSON value,
        // not a string the parameter reader can return.
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } parameterObject)
        {
            throw RemoteOpsParameterReader.InvalidParams("Sample check parameters must be an object.");
        }

        // "sample" is preferred over "payload". Any present value counts, including JSON null,
        // since TryGetProperty only rejects Undefined. When both are missing, the error names
        // "sample".
        JsonElement samplePayload =
            TryGetProperty(parameterObject, "sample", out JsonElement sample)
                ? sample
                : TryGetProperty(parameterObject, "payload", out JsonElement payload)
                    ? payload
                    : throw RemoteOpsParameterReader.InvalidParams(
                        "Parameter 'sample' is required.",
                        new { parameter = "sample" });
        int maxDiagnostics = RemoteOpsParameterReader.GetIntParam(
            parameters,
            "maxDiagnostics",
            DefaultPageSize,
            minValue: 1,
            maxValue: MaxSampleDiagnostics);
        // The gate is identified the same way as in GetGate: "id" or "gateId", plus pipelineId and
        // stageId. The service decides which to use. The first option value is fixed and not read
        // from parameters.
        return _validationGates.CheckSample(
            new PipelineValidationSampleCheckRequest(
                RemoteOpsParameterReader.GetStringParam(parameters, "id") ??
                RemoteOpsParameterReader.GetStringParam(parameters, "gateId"),
                RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
                RemoteOpsParameterReader.GetStringParam(parameters, "stageId"),
                samplePayload),
            new PipelineValidationSampleCheckOptions(65_536, maxDiagnostics));
    }

    /// <summary>
    /// Shared guard for every public call; it throws an RPC error carrying workspaceOpen = false
    /// instead of returning a result.
    /// </summary>
    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is null)
            throw new RemoteOpsRpcException(
                -32004,
                "Workspace is not open.", new { workspaceOpen = false });
    }

    /// <summary>
    /// Lazy iterator in which every supplied filter must match (logical AND). Blank string filters
    /// are ignored, and string comparisons are ordinal and case-insensitive. Parameters are read
    /// once before the loop, but because this is an iterator, that reading and any boolean
    /// validation error happen only when the caller enumerates.
    /// </summary>
    private static IEnumerable<PipelineValidationGateSummary> ApplyFilters(
        IEnumerable<PipelineValidationGateSummary> source,
        JsonElement? parameters)
    {
        string? id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ??
                     RemoteOpsParameterReader.GetStringParam(parameters, "gateId");
        string? pipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId");
        string? stageId = RemoteOpsParameterReader.GetStringParam(parameters, "stageId");
        string? workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ??
                           RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        string? schemaPath = RemoteOpsParameterReader.GetStringParam(parameters, "schemaPath");
        string? ruleType = RemoteOpsParameterReader.GetStringParam(parameters, "ruleType");
        string? search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        // An explicit JSON null on the first name falls through to its alias, since
        // GetOptionalBoolParam returns null for it.
        bool? pipelineReady = GetOptionalBoolParam(parameters, "pipelineReady") ??
                              GetOptionalBoolParam(parameters, "pipelineReadyOnly");
        bool? blocked = GetOptionalBoolParam(parameters, "blocked") ??
                        GetOptionalBoolParam(parameters, "blockedOnly");

        foreach (PipelineValidationGateSummary item in source)
        {
            if (!string.IsNullOrWhiteSpace(id) &&
                !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(pipelineId) &&
                !string.Equals(item.PipelineId, pipelineId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(stageId) &&
                !string.Equals(item.StageId, stageId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(workflow) &&
                !string.Equals(item.WorkflowName, workflow, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(schemaPath) &&
                !string.Equals(item.Schema.SchemaPath, schemaPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (pipelineReady is not null && item.PipelineReady != pipelineReady.Value)
            {
                continue;
            }

            // Blocked means at least one error; blocked=false keeps only gates with ErrorCount of
            // zero.
            if (blocked is not null && (item.ErrorCount > 0) != blocked.Value)
            {
                continue;
            }

            if (!MatchesRuleType(item, ruleType) || !MatchesSearch(item, search))
            {
                continue;
            }

            yield return item;
        }
    }

    private static bool MatchesRuleType(PipelineValidationGateSummary item, string? ruleType)
    {
        if (string.IsNullOrWhiteSpace(ruleType))
        {
            return true;
        }

        // The rule type is trimmed and lowercased before matching, so " Dedupe-Key" selects gates
        // with key fields or a dedupe key. An unrecognised value matches no gate and yields an
        // empty list rather than an error.
        return ruleType.Trim().ToLowerInvariant() switch
        {
            "schema" => item.Schema.HasReference,
            "required" or "required-fields" => item.Rules.RequiredFields.Count > 0 ||
                                             item.Rules.ItemRequiredFields.Count > 0,
            "url" or "url-fields" => item.Rules.ItemUrlFields.Count > 0,
            "dedupe" or "key" or "dedupe-key" => item.Rules.ItemKeyFields.Count > 0 ||
                                               !string.IsNullOrWhiteSpace(item.Rules.ItemDedupeKey),
            "min-items" => item.Rules.MinItems is not null,
            "business" or "business-rule" => item.Rules.BusinessRules.Count > 0,
            _ => false
        };
    }

    private static bool MatchesSearch(PipelineValidationGateSummary item, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        // The trimmed needle is matched as a case-insensitive substring against gate identity,
        // text, schema path and every rule field or business rule attribute; one hit is enough.
        string needle = search.Trim();
        return Contains(item.Id, needle) ||
               Contains(item.PipelineId, needle) ||
               Contains(item.StageId, needle) ||
               Contains(item.Label, needle) ||
               Contains(item.Description, needle) ||
               Contains(item.WorkflowName, needle) ||
               Contains(item.Schema.SchemaPath, needle) ||
               item.Rules.RequiredFields.Any(field => Contains(field, needle)) ||
               item.Rules.ItemRequiredFields.Any(field => Contains(field, needle)) ||
               item.Rules.ItemUrlFields.Any(field => Contains(field, needle)) ||
               Contains(item.Rules.ItemDedupeKey, needle) ||
               item.Rules.ItemKeyFields.Any(field => Contains(field, needle)) ||
               item.Rules.BusinessRules.Any(rule =>
                   Contains(rule.Id, needle) ||
                   Contains(rule.Label, needle) ||
                   Contains(rule.Capability, needle));
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // Presence plus a defined value kind counts as found; callers pass the already-checked
        // parameter object.
        return element.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Undefined;
    }

    /// <summary>
    /// Returns null when parameters are not an object, the property is missing, or it is JSON null.
    /// Strings such as "true" and numbers are rejected with an invalid-params error naming the
    /// parameter.
    /// </summary>
    private static bool? GetOptionalBoolParam(JsonElement? parameters, string name)
    {
        JsonElement? parameterObject = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (parameterObject is null ||
            !parameterObject.Value.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw RemoteOpsParameterReader.InvalidParams(
                $"Parameter '{name}' must be a boolean.",
                new { parameter = name });
    }

    /// <summary>
    /// A null field never matches, so optional gate fields simply drop out of the search.
    /// </summary>
    private static bool Contains(string? value, string needle)
    {
        return value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
    }
}
