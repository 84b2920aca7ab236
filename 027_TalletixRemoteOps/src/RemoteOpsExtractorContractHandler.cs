/*
 * Answers the read-only extractor contract methods over the currently open workspace. Each public
 * method first rejects unknown parameter names, then requires an open workspace, then reads
 * through IExtractorContractService. It copies the read's workspace and manifest fields into its
 * result record. Listing filters the contracts, sorts them by id without regard to case, and
 * returns one page. Detail lookup matches an id without regard to case, validation hands a take
 * bound to the service, and compatibility resolves two endpoints before asking the service for a
 * verdict.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// Read-only extractor contract methods (workspace.extractors.contracts.*); nothing here runs an
/// extractor script.
/// </summary>
public sealed class RemoteOpsExtractorContractHandler
{
    /// <summary>
    /// Paging bounds handed to the parameter reader: take defaults to 100 with a ceiling of 1000,
    /// and skip ranges from 0 to 1,000,000.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    private const int MaxSkip = 1_000_000;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IExtractorContractService _contracts;

    public RemoteOpsExtractorContractHandler(IMcpWorkspaceServices workspaceServices, IExtractorContractService contracts)
    {
        _workspaceServices = workspaceServices;
        _contracts = contracts;
    }

    public RemoteOpsExtractorContractInventoryResult ListContracts(JsonElement? parameters)
    {
        // Every name read by ApplyFilters, aliases included, must be in this list, or a call using
        // it is rejected. The check runs before EnsureWorkspace, so a bad name is reported even
        // when no workspace is open.
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "id", "extractorId", "workflow", "workflowName", "queue", "queueName", "workerQueueName",
            "maturity", "certifiable", "pipelineReady", "pipelineReadyOnly", "invalidContractsOnly", "invalidOnly",
            "inputType", "outputType", "itemType", "search");
        EnsureWorkspace();

        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var read = _contracts.ReadCurrentWorkspace();
        // Materialized once so that FilteredCount is filtered.Length. TotalCount takes
        // read.ContractCount, the count before any filter.
        var filtered = ApplyFilters(read.Contracts, parameters).ToArray();
        // Sorting before Skip keeps pages in a fixed order across calls.
        var page = filtered
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .ToArray();

        // HasMore is skip plus the page length, widened to long, compared with the filtered count.
        // With 250 matches, skip 100 and take 100, 200 < 250 gives true. With skip 200, the page
        // holds 50, and 250 < 250 gives false.
        return new RemoteOpsExtractorContractInventoryResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            read.GeneratedAt,
            read.ContractCount,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            read.PipelineReadyCount,
            read.Diagnostics,
            page);
    }

    /// <summary>
    /// A miss is Found = false with a null item, not an error.
    /// </summary>
    public RemoteOpsExtractorContractDetailResult GetContract(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id");
        EnsureWorkspace();

        var id = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "id");
        var read = _contracts.ReadCurrentWorkspace();
        // If two ids differ only in case, the first in read order is returned.
        var found = read.Contracts.FirstOrDefault(contract => string.Equals(contract.Id, id, StringComparison.OrdinalIgnoreCase));
        return new RemoteOpsExtractorContractDetailResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            found is not null,
            id,
            found,
            read.Diagnostics);
    }

    public RemoteOpsExtractorContractValidationResult ValidateContracts(JsonElement? parameters)
    {
        // Validation accepts only "take"; its default and ceiling are the listing's page bounds.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        EnsureWorkspace();

        var result = _contracts.ValidateCurrentWorkspace(RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize));
        return new RemoteOpsExtractorContractValidationResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.ContractCount,
            result.PipelineReadyCount,
            result.Diagnostics,
            result.Issues);
    }

    /// <summary>
    /// An inline "source"/"target" endpoint wins over an extractor id; the source side uses the
    /// extractor's output endpoint and the target side its input endpoint.
    /// </summary>
    public RemoteOpsExtractorContractCompatibilityResult CheckCompatibility(JsonElement? parameters)
    {
        // Each side accepts an extractor id under two names or an inline endpoint object.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "sourceExtractorId", "targetExtractorId", "sourceId", "targetId", "source", "target");
        EnsureWorkspace();

        var read = _contracts.ReadCurrentWorkspace();
        // The id fallback tries sourceExtractorId, then sourceId. An id that matches no contract,
        // or a contract without an output endpoint, leaves source null.
        var source = ReadEndpointParam(parameters, "source", "output")
            ?? FindContract(read.Contracts, RemoteOpsParameterReader.GetStringParam(parameters, "sourceExtractorId") ?? RemoteOpsParameterReader.GetStringParam(parameters, "sourceId"))?.OutputEndpoint;
        var target = ReadEndpointParam(parameters, "target", "input")
            ?? FindContract(read.Contracts, RemoteOpsParameterReader.GetStringParam(parameters, "targetExtractorId") ?? RemoteOpsParameterReader.GetStringParam(parameters, "targetId"))?.InputEndpoint;
        // Both sides are required. The error data reports which side was resolved, e.g.
        // sourceFound true and targetFound false.
        if (source is null || target is null)
        {
            throw RemoteOpsParameterReader.InvalidParams("Provide a source and a target, by extractor id or as endpoint objects.", new { sourceFound = source is not null, targetFound = target is not null });
        }

        // Workspace and manifest fields come from the same read that supplied the contracts for id
        // lookup.
        return new RemoteOpsExtractorContractCompatibilityResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            _contracts.CheckCompatibility(source, target));
    }

    /// <summary>
    /// Throws WorkspaceUnavailable, with workspaceOpen false in the error data, when no workspace
    /// is current.
    /// </summary>
    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });
        }
    }

    /// <summary>
    /// A null or blank id yields null, so the caller's null check reports that side as missing.
    /// </summary>
    private static ExtractorContractSummary? FindContract(IReadOnlyList<ExtractorContractSummary> contracts, string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : contracts.FirstOrDefault(contract => string.Equals(contract.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// When both alias names are given, the first one read wins, e.g. "id" over "extractorId". The
    /// filter is lazy and runs when ListContracts materializes it.
    /// </summary>
    private static IEnumerable<ExtractorContractSummary> ApplyFilters(IEnumerable<ExtractorContractSummary> source, JsonElement? parameters)
    {
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        var queue = RemoteOpsParameterReader.GetStringParam(parameters, "queue")
            ?? RemoteOpsParameterReader.GetStringParam(parameters, "queueName")
            ?? RemoteOpsParameterReader.GetStringParam(parameters, "workerQueueName");
        var maturity = RemoteOpsParameterReader.GetStringParam(parameters, "maturity");
        var inputType = RemoteOpsParameterReader.GetStringParam(parameters, "inputType");
        var outputType = RemoteOpsParameterReader.GetStringParam(parameters, "outputType");
        var itemType = RemoteOpsParameterReader.GetStringParam(parameters, "itemType");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        var certifiable = GetOptionalBoolParam(parameters, "certifiable");
        var pipelineReady = GetOptionalBoolParam(parameters, "pipelineReady") ?? GetOptionalBoolParam(parameters, "pipelineReadyOnly");
        var invalidOnly = GetOptionalBoolParam(parameters, "invalidContractsOnly") ?? GetOptionalBoolParam(parameters, "invalidOnly");

        // All filters combine with AND, and an absent filter passes every item. invalidOnly
        // filters only when true, so false returns everything. Search is a case-insensitive
        // substring test over the listed text fields, skipping null ones.
        return source.Where(item =>
            Matches(item.Id, id) &&
            Matches(item.WorkflowName, workflow) &&
            Matches(item.WorkerQueueName, queue) &&
            Matches(item.Maturity, maturity) &&
            Matches(item.InputEndpoint?.Type, inputType) &&
            Matches(item.OutputEndpoint?.Type, outputType) &&
            Matches(item.OutputEndpoint?.ItemType, itemType) &&
            (certifiable is null || item.Certifiable == certifiable.Value) &&
            (pipelineReady is null || item.PipelineReady == pipelineReady.Value) &&
            (invalidOnly is not true || item.ErrorCount > 0) &&
            (search is null || new[] { item.Id, item.Label, item.Description, item.WorkflowName, item.WorkerQueueName, item.InputEndpoint?.SchemaPath, item.OutputEndpoint?.SchemaPath }
                .Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)));
    }

    /// <summary>
    /// A whole-value, case-insensitive match. A contract with a null value fails any given filter.
    /// </summary>
    private static bool Matches(string? value, string? filter) =>
        filter is null || string.Equals(value, filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An absent or JSON null parameter gives null, meaning no filter. Otherwise GetBoolParam reads
    /// the value.
    /// </summary>
    private static bool? GetOptionalBoolParam(JsonElement? parameters, string name) =>
        RemoteOpsParameterReader.GetParamsObject(parameters) is { } obj && obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? RemoteOpsParameterReader.GetBoolParam(parameters, name)
            : null;

    /// <summary>
    /// An absent or JSON null parameter returns null so the caller can fall back to an extractor
    /// id. Any other non-object value is an invalid-params error.
    /// </summary>
    private static ExtractorContractEndpointSummary? ReadEndpointParam(JsonElement? parameters, string name, string defaultRole)
    {
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } obj || !obj.TryGetProperty(name, out var endpoint) || endpoint.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (endpoint.ValueKind != JsonValueKind.Object)
        {
            throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be an object.", new { parameter = name });
        }

        // Only non-blank JSON strings are taken, trimmed. Numbers and other kinds count as absent.
        string? Text(string field) => endpoint.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()!.Trim() : null;
        // Non-string alias entries are dropped, and a missing or non-array "aliases" gives an
        // empty list.
        var aliases = endpoint.TryGetProperty("aliases", out var aliasValue) && aliasValue.ValueKind == JsonValueKind.Array
            ? aliasValue.EnumerateArray().Where(alias => alias.ValueKind == JsonValueKind.String).Select(alias => alias.GetString()!).ToArray()
            : [];
        // Only a literal JSON false marks the schema invalid, so "schemaValid": "no" still reads
        // as valid.
        var schemaValid = !endpoint.TryGetProperty("schemaValid", out var validValue) || validValue.ValueKind != JsonValueKind.False;
        // Role falls back to the side's default, "output" for source and "input" for target. The
        // schema path falls back from "schemaPath" to "schema".
        return new ExtractorContractEndpointSummary(Text("extractorId"), Text("role") ?? defaultRole, Text("schemaPath") ?? Text("schema"), Text("type"), Text("itemType"), Text("collectionType"), aliases, schemaValid);
    }
}
