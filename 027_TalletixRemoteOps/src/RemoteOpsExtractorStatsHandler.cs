/*
 * Answers run-statistics queries and item-count anomaly hints from the workspace operations store,
 * and lists or fetches each extractor's effective history policy. Stats and history share
 * QueryStats, which differ only in whether extractorId is required. Anomalies start from the
 * extractor's declared policy or the built-in one, override it field by field from parameters, and
 * hand both the policy and raw thresholds to the store. When the operations store is absent,
 * results report it unavailable with zero counts and no items instead of throwing. Policy items
 * reuse RemoteOpsExtractorHandler's helpers, so validation states match the extractor listing.
 */
using System.Globalization;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// workspace.extractors.stats.* and historyPolicy.*: normalized run statistics and item-count
/// anomaly hints from the workspace operations store, and each extractor's effective history policy.
/// </summary>
public sealed class RemoteOpsExtractorStatsHandler
{
    /// <summary>
    /// Same paging limits as the extractor handler, applied the same way to skip and take.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    private const int MaxSkip = 1_000_000;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IExtractorDescriptorService _descriptors;

    public RemoteOpsExtractorStatsHandler(IMcpWorkspaceServices workspaceServices, IExtractorDescriptorService descriptors)
    {
        _workspaceServices = workspaceServices;
        _descriptors = descriptors;
    }

    public RemoteOpsExtractorRunStatsResult ListStats(JsonElement? parameters) => QueryStats(parameters, requireExtractor: false);

    /// <summary>
    /// History is the per-extractor form of the stats query, so extractorId is required here and
    /// optional in ListStats.
    /// </summary>
    public RemoteOpsExtractorRunStatsResult ListHistory(JsonElement? parameters) => QueryStats(parameters, requireExtractor: true);

    public RemoteOpsExtractorRunStatResult GetStat(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "statId");
        var workspace = RequireWorkspace();
        var statId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "statId");
        // Operations may be null. Then no lookup happens, and the result reports the store as
        // unavailable and the stat as not found.
        var stat = _workspaceServices.Operations?.GetExtractorRunStat(statId);
        return new RemoteOpsExtractorRunStatResult(workspace.Name, workspace.RootPath, true, _workspaceServices.Operations is not null, stat is not null, stat);
    }

    /// <summary>
    /// The thresholds start from the extractor's history policy (or the built-in one) and any
    /// threshold given as a parameter overrides it.
    /// </summary>
    public RemoteOpsExtractorRunAnomaliesResult ListAnomalies(JsonElement? parameters)
    {
        // The accepted names mix policy overrides (historyWindow, drop/spike percents and
        // minimums) with raw query knobs (minAbsoluteDelta, dropRatio, spikeRatio).
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "extractorId", "sourceKind", "pipelineId", "mode", "inputSignature", "severity", "skip", "take",
            "historyWindow", "minBaselineRuns", "minAbsoluteDelta", "dropRatio", "spikeRatio",
            "dropWarningPercent", "dropWarningMinItems", "dropErrorPercent", "dropErrorMinItems",
            "spikeWarningPercent", "spikeWarningMinItems", "requireTraversalComplete");
        var workspace = RequireWorkspace();
        var extractorId = RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        // Descriptors are loaded only when an extractorId is given. A missing id, an unknown id
        // and a descriptor without a policy all fall back to the built-in policy.
        var basePolicy = extractorId is null
            ? ExtractorHistoryPolicy.BuiltIn
            : _descriptors.LoadCurrentWorkspace().Extractors
                .FirstOrDefault(descriptor => string.Equals(descriptor.Id, extractorId, StringComparison.OrdinalIgnoreCase))?.HistoryPolicy
              ?? ExtractorHistoryPolicy.BuiltIn;
        // The with-expression copies the base policy and replaces the listed members, so each
        // absent parameter keeps the base value. With a base window of 20, omitting historyWindow
        // keeps 20 and sending 50 gives 50. Window and minimum runs must lie in 1 to 1000, the
        // item minimums in 0 to int.MaxValue, and percents only need to be non-negative.
        var policy = basePolicy with
        {
            BaselineWindow = RemoteOpsParameterReader.GetIntParam(parameters, "historyWindow", basePolicy.BaselineWindow, 1, 1000),
            MinHealthyRuns = RemoteOpsParameterReader.GetIntParam(parameters, "minBaselineRuns", basePolicy.MinHealthyRuns, 1, 1000),
            RequireTraversalComplete = RemoteOpsParameterReader.GetBoolParam(parameters, "requireTraversalComplete", basePolicy.RequireTraversalComplete),
            DropWarningPercent = GetNumber(parameters, "dropWarningPercent", basePolicy.DropWarningPercent),
            DropWarningMinItems = RemoteOpsParameterReader.GetIntParam(parameters, "dropWarningMinItems", basePolicy.DropWarningMinItems, 0, int.MaxValue),
            DropErrorPercent = GetNumber(parameters, "dropErrorPercent", basePolicy.DropErrorPercent),
            DropErrorMinItems = RemoteOpsParameterReader.GetIntParam(parameters, "dropErrorMinItems", basePolicy.DropErrorMinItems, 0, int.MaxValue),
            SpikeWarningPercent = GetNumber(parameters, "spikeWarningPercent", basePolicy.SpikeWarningPercent),
            SpikeWarningMinItems = RemoteOpsParameterReader.GetIntParam(parameters, "spikeWarningMinItems", basePolicy.SpikeWarningMinItems, 0, int.MaxValue),
        };
        // HistoryWindow and MinBaselineRuns come from the resolved policy. MinAbsoluteDelta
        // (default 10), DropRatio (0.5) and SpikeRatio (2) come only from parameters and ignore
        // the policy.
        var query = new ExtractorRunAnomalyQuery
        {
            ExtractorId = extractorId,
            SourceKind = RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind"),
            PipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            Mode = RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            InputSignature = RemoteOpsParameterReader.GetStringParam(parameters, "inputSignature"),
            Severity = RemoteOpsParameterReader.GetStringParam(parameters, "severity"),
            Skip = skip,
            Take = take,
            HistoryWindow = policy.BaselineWindow,
            MinBaselineRuns = policy.MinHealthyRuns,
            MinAbsoluteDelta = RemoteOpsParameterReader.GetIntParam(parameters, "minAbsoluteDelta", 10, 0, int.MaxValue),
            DropRatio = GetNumber(parameters, "dropRatio", 0.5d),
            SpikeRatio = GetNumber(parameters, "spikeRatio", 2d),
            Policy = policy,
        };
        // Without an operations store, the page is null and every count and flag below falls back
        // to zero, false or an empty list.
        var operations = _workspaceServices.Operations;
        var page = operations?.QueryExtractorRunAnomalies(query);
        return new RemoteOpsExtractorRunAnomaliesResult(
            workspace.Name,
            workspace.RootPath,
            true,
            operations is not null,
            page?.TotalCount ?? 0,
            page?.FilteredCount ?? 0,
            skip,
            take,
            page?.HasMore ?? false,
            page?.Items ?? []);
    }

    public RemoteOpsExtractorHistoryPolicyListResult ListHistoryPolicies(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "skip", "take", "id", "extractorId", "profile", "search", "includeDiagnostics");
        var workspace = RequireWorkspace();
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        // "id" wins over "extractorId" when both are sent.
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var profile = RemoteOpsParameterReader.GetStringParam(parameters, "profile");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        var load = _descriptors.LoadCurrentWorkspace();
        // This search covers only id, label, profile and domain, fewer fields than the extractor
        // inventory search. Sorting by id ignoring case precedes paging so pages are stable.
        var filtered = load.Extractors.Where(descriptor =>
                (id is null || string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase)) &&
                (profile is null || string.Equals(descriptor.Profile, profile, StringComparison.OrdinalIgnoreCase)) &&
                (search is null || new[] { descriptor.Id, descriptor.Label, descriptor.Profile, descriptor.Domain }.Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)))
            .OrderBy(descriptor => descriptor.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var page = filtered.Skip(skip).Take(take).Select(descriptor => CreatePolicyItem(load, descriptor, includeDiagnostics)).ToArray();
        return new RemoteOpsExtractorHistoryPolicyListResult(
            workspace.Name,
            workspace.RootPath,
            true,
            load.Exists,
            load.ManifestPath,
            load.Extractors.Count,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            RemoteOpsExtractorHandler.Summarize(load.Issues),
            page);
    }

    public RemoteOpsExtractorHistoryPolicyDetailResult GetHistoryPolicy(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "extractorId", "includeDiagnostics");
        var workspace = RequireWorkspace();
        // "extractorId" is read as required only when "id" is absent, so a request with neither
        // fails on the extractorId name.
        var id = RemoteOpsParameterReader.GetStringParam(parameters, "id") ?? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "extractorId");
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        var load = _descriptors.LoadCurrentWorkspace();
        var descriptor = load.Extractors.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
        // An unknown id gives found false and a null item, along with the summary of all load
        // issues.
        return new RemoteOpsExtractorHistoryPolicyDetailResult(
            workspace.Name,
            workspace.RootPath,
            true,
            load.Exists,
            load.ManifestPath,
            descriptor is not null,
            id,
            descriptor is null ? null! : CreatePolicyItem(load, descriptor, includeDiagnostics),
            RemoteOpsExtractorHandler.Summarize(load.Issues));
    }

    /// <summary>
    /// Passes every filter straight to the store; only from and to are parsed here, and an
    /// unparseable one throws before the store is queried.
    /// </summary>
    private RemoteOpsExtractorRunStatsResult QueryStats(JsonElement? parameters, bool requireExtractor)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "extractorId", "sourceKind", "pipelineId", "mode", "status", "healthState", "inputSignature", "from", "to", "skip", "take");
        var workspace = RequireWorkspace();
        var extractorId = requireExtractor
            ? RemoteOpsParameterReader.GetRequiredStringParam(parameters, "extractorId")
            : RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var query = new ExtractorRunStatsQuery
        {
            ExtractorId = extractorId,
            SourceKind = RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind"),
            PipelineId = RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            Mode = RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            Status = RemoteOpsParameterReader.GetStringParam(parameters, "status"),
            HealthState = RemoteOpsParameterReader.GetStringParam(parameters, "healthState"),
            InputSignature = RemoteOpsParameterReader.GetStringParam(parameters, "inputSignature"),
            From = GetTimestamp(parameters, "from"),
            To = GetTimestamp(parameters, "to"),
            Skip = skip,
            Take = take,
        };
        var operations = _workspaceServices.Operations;
        var page = operations?.QueryExtractorRunStats(query);
        return new RemoteOpsExtractorRunStatsResult(
            workspace.Name,
            workspace.RootPath,
            true,
            operations is not null,
            page?.TotalCount ?? 0,
            page?.FilteredCount ?? 0,
            skip,
            take,
            page?.HasMore ?? false,
            page?.Items ?? []);
    }

    /// <summary>
    /// The counts are computed inline but equal RemoteOpsExtractorHandler's Count. A descriptor
    /// with no history policy shows the built-in one, the same fallback ListAnomalies uses.
    /// </summary>
    private static RemoteOpsExtractorHistoryPolicyItem CreatePolicyItem(ExtractorDescriptorLoadResult load, ExtractorDescriptorRecord descriptor, bool includeDiagnostics)
    {
        var issues = RemoteOpsExtractorHandler.IssuesFor(load, descriptor.Id);
        return new RemoteOpsExtractorHistoryPolicyItem(
            descriptor.Id,
            descriptor.Label,
            descriptor.SourcePath,
            descriptor.Profile!,
            descriptor.Domain!,
            descriptor.Source,
            descriptor.HistoryPolicy ?? ExtractorHistoryPolicy.BuiltIn,
            RemoteOpsExtractorHandler.GetValidationState(issues),
            issues.Count(issue => issue.Severity == ExtractorDescriptorIssueSeverity.Error),
            issues.Count(issue => issue.Severity == ExtractorDescriptorIssueSeverity.Warning),
            includeDiagnostics ? issues.Select(RemoteOpsExtractorHandler.ToDiagnostic).ToArray() : []);
    }

    /// <summary>
    /// An absent parameter means no bound. Parsing uses the invariant culture with AssumeUniversal,
    /// so text without an offset is read as UTC. Unparseable text throws an invalid-params error
    /// naming the parameter.
    /// </summary>
    private static DateTimeOffset? GetTimestamp(JsonElement? parameters, string name)
    {
        var text = RemoteOpsParameterReader.GetStringParam(parameters, name);
        if (text is null)
        {
            return null;
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be an ISO-8601 timestamp.", new { name });
    }

    /// <summary>
    /// Returns the default when params is not an object, the key is absent or its value is JSON
    /// null. Only a JSON number of zero or more is accepted, so "dropRatio": "0.5" as a string or
    /// -1 is rejected, while 0 is allowed.
    /// </summary>
    private static double GetNumber(JsonElement? parameters, string name, double defaultValue)
    {
        if (RemoteOpsParameterReader.GetParamsObject(parameters) is not { } obj || !obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return defaultValue;
        }

        return value.ValueKind == JsonValueKind.Number && value.GetDouble() >= 0
            ? value.GetDouble()
            : throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a non-negative number.", new { name });
    }

    /// <summary>
    /// Same guard as the extractor handler: without an open workspace every method throws
    /// WorkspaceUnavailable before touching the operations store or descriptors.
    /// </summary>
    private Workspace RequireWorkspace() =>
        _workspaceServices.CurrentWorkspace
        ?? throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });
}
