/*
 * Answers read-only remote requests about destination contracts: a filtered and paged list, a
 * single lookup by id, a validation pass, and a compatibility check between a source endpoint and
 * a destination input endpoint. Each public method rejects unknown parameter names before it
 * requires an open workspace. It then reads a fresh snapshot from the destination service, and
 * also from the extractor service for compatibility checks, and copies the workspace metadata into
 * its result record. Several parameters have alias names, and the first non-null value wins. Local
 * helpers throw invalid-params errors when a JSON value has the wrong type.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;
using Talletix.Semantics.Destinations;
using Talletix.Semantics.Extractors;

namespace Talletix.RemoteOps;

/// <summary>
/// Read-only destination extractor-contract methods.
/// </summary>
public sealed class RemoteOpsDestinationContractHandler
{
    /// <summary>
    /// Passed to GetTakeParam as the default page size, with MaxPageSize as its upper bound. Both
    /// list and validate requests use them.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    /// <summary>
    /// Upper bound on skip, passed to GetIntParam together with a minimum of 0 and a default of 0.
    /// </summary>
    private const int MaxSkip = 1_000_000;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IDestinationContractService _destinations;
    private readonly IExtractorContractService _extractors;

    public RemoteOpsDestinationContractHandler(
        IMcpWorkspaceServices workspaceServices,
        IDestinationContractService destinations,
        IExtractorContractService extractors)
    {
        _workspaceServices = workspaceServices;
        _destinations = destinations;
        _extractors = extractors;
    }

    /// <summary>
    /// Handles talletix.contracts.destinations.list.
    /// </summary>
    public RemoteOpsDestinationContractInventoryResult ListDestinations(JsonElement? parameters)
    {
        // The name check runs before EnsureWorkspace, so a misspelled parameter is reported even
        // when no workspace is open. The allowed names include the alias pairs that ApplyFilters
        // reads.
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip",
            "take",
            "id",
            "destinationId",
            "kind",
            "workflow",
            "workflowName",
            "target",
            "status",
            "tag",
            "pipelineReady",
            "pipelineReadyOnly",
            "unavailable",
            "unavailableOnly",
            "search");
        EnsureWorkspace();

        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var read = _destinations.ReadCurrentWorkspace();
        // The whole snapshot is filtered and materialized first, so filtered.Length gives the
        // total match count that is reported next to the page.
        var filtered = ApplyFilters(read.Destinations, parameters).ToArray();
        // The filtered items are sorted by id, ignoring case, before Skip and Take. This makes
        // page boundaries depend only on the snapshot contents and not on the order the service
        // returns them in.
        var page = filtered
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .ToArray();

        // The more-pages flag is true when skip plus the page length is below the filtered total.
        // With 250 matches and take 100, skip 100 gives 200 < 250 (true), and skip 200 gives 200 +
        // 50 = 250, which is not below 250 (false).
        return new RemoteOpsDestinationContractInventoryResult(
            read.WorkspaceName,
            read.WorkspacePath,
            read.WorkspaceOpen,
            read.ManifestExists,
            read.ManifestPath,
            read.GeneratedAt,
            read.DestinationCount,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            read.PipelineReadyCount,
            read.Diagnostics,
            page);
    }

    /// <summary>
    /// Handles talletix.contracts.destinations.get.
    /// </summary>
    public RemoteOpsDestinationContractDetailResult GetDestination(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "destinationId");
        EnsureWorkspace();

        // "id" takes precedence over "destinationId". The required-parameter error can only name
        // destinationId, and only when id yields nothing.
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id")
                 ?? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "destinationId");
        var read = _destinations.ReadCurrentWorkspace();
        // A case-insensitive id match picks the first contract that fits. An unknown id is not an
        // error: the result carries found = false and a null contract.
        var found = read.Destinations.FirstOrDefault(destination =>
            string.Equals(destination.Id, id, StringComparison.OrdinalIgnoreCase));

        return new RemoteOpsDestinationContractDetailResult(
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

    /// <summary>
    /// Handles talletix.contracts.destinations.validate.
    /// </summary>
    public RemoteOpsDestinationContractValidationResult ValidateDestinations(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        EnsureWorkspace();

        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        // take is passed straight to ValidateCurrentWorkspace. This handler does no paging of the
        // returned issues itself.
        var result = _destinations.ValidateCurrentWorkspace(take);

        return new RemoteOpsDestinationContractValidationResult(
            result.WorkspaceName,
            result.WorkspacePath,
            result.WorkspaceOpen,
            result.ManifestExists,
            result.ManifestPath,
            result.DestinationCount,
            result.PipelineReadyCount,
            result.Diagnostics,
            result.Issues);
    }

    /// <summary>
    /// Handles talletix.contracts.destinations.checkCompatibility.
    /// </summary>
    public RemoteOpsDestinationContractCompatibilityResult CheckCompatibility(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            "sourceExtractorId",
            "sourceId",
            "destinationId",
            "targetId",
            "source",
            "target",
            "destination");
        EnsureWorkspace();

        // Both snapshots are read even when the caller supplies inline endpoint objects. The
        // result reports only the destination snapshot's workspace metadata.
        var destinationRead = _destinations.ReadCurrentWorkspace();
        var extractorRead = _extractors.ReadCurrentWorkspace();
        // The source is resolved from an inline "source" object (role defaults to "output"), else
        // from an extractor contract's output endpoint. The alias fallback chooses the id string,
        // not the lookup result. So a sourceExtractorId that matches nothing yields a null source
        // even if sourceId would have matched.
        var source = ReadEndpointParam(parameters, "source", "output")
                     ?? FindExtractorEndpoint(
                         extractorRead.Contracts,
                         RemoteOpsParameterReader.GetStringParam(parameters, "sourceExtractorId")
                         ?? RemoteOpsParameterReader.GetStringParam(parameters, "sourceId"));
        // The target is resolved from an inline "target" object, then a "destination" object (both
        // default to role "input"), then a destination lookup by destinationId or targetId. Either
        // endpoint may still be null when it is handed to CheckCompatibility.
        var target = ReadEndpointParam(parameters, "target", "input")
                     ?? ReadEndpointParam(parameters, "destination", "input")
                     ?? FindDestinationEndpoint(
                         destinationRead.Destinations,
                         RemoteOpsParameterReader.GetStringParam(parameters, "destinationId")
                         ?? RemoteOpsParameterReader.GetStringParam(parameters, "targetId"));
        var check = _destinations.CheckCompatibility(source, target);

        return new RemoteOpsDestinationContractCompatibilityResult(
            destinationRead.WorkspaceName,
            destinationRead.WorkspacePath,
            destinationRead.WorkspaceOpen,
            destinationRead.ManifestExists,
            destinationRead.ManifestPath,
            check);
    }

    /// <summary>
    /// Throws an RPC error whose data carries workspaceOpen = false whenever the workspace services
    /// report no current workspace.
    /// </summary>
    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is not null)
            return;

        throw new RemoteOpsRpcException(
            -32004,
            "Workspace is not open.",
            new { workspaceOpen = false });
    }

    /// <summary>
    /// This is a lazy iterator, so the parameters are read only when enumeration starts. Every
    /// filter that is given must match. A filter given as blank or whitespace is treated as absent.
    /// Id, kind, workflow, target and status use exact equality ignoring case, while tag requires
    /// membership in the item's tag list.
    /// </summary>
    private static IEnumerable<DestinationContractSummary> ApplyFilters(
        IEnumerable<DestinationContractSummary> source,
        JsonElement? parameters)
    {
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id")
                 ?? RemoteOpsParameterReader.GetStringParam(parameters, "destinationId");
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow")
                       ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        var kind = RemoteOpsParameterReader.GetStringParam(parameters, "kind");
        var target = RemoteOpsParameterReader.GetStringParam(parameters, "target");
        var status = RemoteOpsParameterReader.GetStringParam(parameters, "status");
        var tag = RemoteOpsParameterReader.GetStringParam(parameters, "tag");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        // An explicit false under the primary name wins over its "Only" alias, because ?? only
        // falls through on null.
        var pipelineReady = GetOptionalBoolParam(parameters, "pipelineReady")
                            ?? GetOptionalBoolParam(parameters, "pipelineReadyOnly");
        var unavailable = GetOptionalBoolParam(parameters, "unavailable")
                          ?? GetOptionalBoolParam(parameters, "unavailableOnly");

        foreach (var item in source)
        {
            if (!string.IsNullOrWhiteSpace(id)
                && !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(kind)
                && !string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(workflow)
                && !string.Equals(item.WorkflowName, workflow, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(target)
                && !string.Equals(item.Target, target, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(status)
                && !string.Equals(item.Status, status, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(tag)
                && !item.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                continue;
            // pipelineReady = false keeps only contracts that are not pipeline ready. It does not
            // mean "no filter".
            if (pipelineReady.HasValue && item.PipelineReady != pipelineReady.Value)
                continue;
            // unavailable = true keeps items whose Availability.Available is false, and
            // unavailable = false keeps only available items. An item is skipped when Available
            // equals the requested value.
            if (unavailable.HasValue && item.Availability.Available == unavailable.Value)
                continue;
            if (!MatchesSearch(item, search))
                continue;

            yield return item;
        }
    }

    /// <summary>
    /// An empty or whitespace search matches every item. Otherwise the trimmed needle is checked as
    /// a case-insensitive substring across the listed fields and the tag, capability and
    /// policy-category lists, and any single hit keeps the item.
    /// </summary>
    private static bool MatchesSearch(DestinationContractSummary item, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return true;

        var needle = search.Trim();
        return Contains(item.Id, needle)
               || Contains(item.Kind, needle)
               || Contains(item.Label, needle)
               || Contains(item.Description, needle)
               || Contains(item.WorkflowName, needle)
               || Contains(item.Target, needle)
               || Contains(item.Input.SchemaPath, needle)
               || Contains(item.Input.Type, needle)
               || Contains(item.Mutation.Kind, needle)
               || item.Tags.Any(tag => Contains(tag, needle))
               || item.RequiredCapabilities.Any(capability => Contains(capability, needle))
               || item.RequiredPolicyCategories.Any(policy => Contains(policy, needle));
    }

    /// <summary>
    /// Returns the output endpoint of the first contract whose id equals the trimmed id, ignoring
    /// case. It returns null for a blank id or when no contract matches.
    /// </summary>
    private static ExtractorContractEndpointSummary? FindExtractorEndpoint(
        IReadOnlyList<ExtractorContractSummary> contracts,
        string? extractorId)
    {
        if (string.IsNullOrWhiteSpace(extractorId))
            return null;

        return contracts
            .FirstOrDefault(item => string.Equals(item.Id, extractorId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.OutputEndpoint;
    }

    /// <summary>
    /// Same lookup as for extractors, but it returns the destination's input endpoint. That
    /// endpoint uses the same endpoint summary type, so the two can be compared.
    /// </summary>
    private static ExtractorContractEndpointSummary? FindDestinationEndpoint(
        IReadOnlyList<DestinationContractSummary> destinations,
        string? destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            return null;

        return destinations
            .FirstOrDefault(item => string.Equals(item.Id, destinationId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.InputEndpoint;
    }

    /// <summary>
    /// Builds an endpoint from an inline JSON object. A missing or JSON-null property returns null
    /// so the caller can try its next alternative, and any other non-object value throws invalid
    /// params. Id, role and schema each fall back to an alternate field or default, and schemaValid
    /// defaults to true.
    /// </summary>
    private static ExtractorContractEndpointSummary? ReadEndpointParam(
        JsonElement? parameters,
        string name,
        string defaultRole)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (root is null || !root.Value.TryGetProperty(name, out var endpoint)
            || endpoint.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (endpoint.ValueKind != JsonValueKind.Object)
            throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be an object.", new { @param = name });

        return new ExtractorContractEndpointSummary(
            GetString(endpoint, "extractorId") ?? GetString(endpoint, "destinationId"),
            GetString(endpoint, "role") ?? defaultRole,
            GetString(endpoint, "schemaPath") ?? GetString(endpoint, "schema"),
            GetString(endpoint, "type"),
            GetString(endpoint, "itemType"),
            GetString(endpoint, "collectionType"),
            GetStringArray(endpoint, "aliases"),
            GetBool(endpoint, "schemaValid", defaultValue: true));
    }

    /// <summary>
    /// A missing or null field gives null, and any non-string type throws. Blank strings also
    /// become null, so an empty "role" still falls back to the default role. Other text is returned
    /// trimmed.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw RemoteOpsParameterReader.InvalidParams($"Parameter field '{name}' must be a string.", new { field = name });

        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Any non-string element fails the whole call. Blank entries are dropped, the rest are trimmed
    /// and de-duplicated ignoring case, keeping the first spelling: [" A ", "a", ""] gives ["A"].
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return Array.Empty<string>();
        if (value.ValueKind != JsonValueKind.Array)
            throw RemoteOpsParameterReader.InvalidParams($"Parameter field '{name}' must be an array of strings.", new { field = name });

        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw RemoteOpsParameterReader.InvalidParams($"Parameter field '{name}' must be an array of strings.", new { field = name });
            var text = item.GetString();
            if (!string.IsNullOrWhiteSpace(text))
                items.Add(text.Trim());
        }

        return items.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Only JSON true or false are accepted. A string such as "true" or a number throws, and a
    /// missing or null field gives defaultValue.
    /// </summary>
    private static bool GetBool(JsonElement element, string name, bool defaultValue)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return defaultValue;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw RemoteOpsParameterReader.InvalidParams($"Parameter field '{name}' must be a boolean.", new { field = name })
        };
    }

    /// <summary>
    /// Returns a three-state value: null when the parameter is absent or JSON null, so alias chains
    /// with ?? can fall through. JSON true and false map directly, and any other type throws
    /// invalid params.
    /// </summary>
    private static bool? GetOptionalBoolParam(JsonElement? parameters, string name)
    {
        var root = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (root is null
            || !root.Value.TryGetProperty(name, out var property)
            || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", new { @param = name })
        };
    }

    /// <summary>
    /// A null field yields false, because the lifted comparison of a null int? with 0 is false.
    /// </summary>
    private static bool Contains(string? value, string needle)
    {
        return value?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
