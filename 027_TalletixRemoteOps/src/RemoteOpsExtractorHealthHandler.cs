/*
 * Serves extractor certification health data to remote-ops calls that pass their arguments as an
 * optional JSON element. ListHealth, GetHealth and ValidateHealth each call Load, which reads the
 * whole current workspace through the injected health service using options from GetReadOptions.
 * For the inventory, filtering, ordering and paging are then done here in memory. ListRuns and
 * ListResults instead hand skip, take and filters to the service's query methods and copy its
 * paging fields through unchanged. Every response carries severity counts of the load diagnostics,
 * built by CreateDiagnosticsSummary.
 */
using System.Text.Json;
using Talletix.Data;
using ExtractorCertificationDiagnosticSeverity = Talletix.Semantics.Extractors.ExtractorCertificationDiagnosticSeverity;

namespace Talletix.RemoteOps;

/// <summary>
/// Its only state is the service reference, so each call reads fresh data and nothing is cached
/// between calls.
/// </summary>
public sealed class RemoteOpsExtractorHealthHandler
{
    private const int DefaultPageSize = 100;
    /// <summary>
    /// Caps take for every paged call and is also passed to the service as one of the read option
    /// limits.
    /// </summary>
    public const int MaxPageSize = 1000;
    /// <summary>
    /// Upper bound for skip in the inventory, run and result listings.
    /// </summary>
    private const int MaxSkip = 1_000_000;
    private const int DefaultDiagnosticsPageSize = 100;

    private readonly IExtractorCertificationHealthService _health;

    public RemoteOpsExtractorHealthHandler(IExtractorCertificationHealthService health)
    {
        _health = health;
    }

    public RemoteOpsExtractorHealthInventoryResult ListHealth(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "includeDiagnostics", "workflow", "workflowName",
            "queue", "queueName", "workerQueueName", "maturity", "certifiable", "healthState", "status", "stale", "staleOnly",
            "neverCertifiedOnly", "brokenOnly", "sourceKind", "origin", "eligibleForExtractorLatest", "search", "staleAfterDays");

        // The full workspace is loaded before skip and take are read, so each inventory page costs
        // a complete read regardless of its size.
        var load = Load(parameters);
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, minValue: 0, maxValue: MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", false);
        // Filtering runs before ordering, and the case-insensitive sort on Id gives page
        // boundaries that repeat across calls when the data is unchanged. For example, ids "b",
        // "A" and "c" come out as A, b, c. Ties keep source order because LINQ ordering is stable.
        var filtered = ApplyHealthFilters(load.Items, parameters)
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Paging applies to the filtered, ordered list. With 250 matches, skip 200 and take 100,
        // the page holds the last 50 items.
        var page = filtered
            .Skip(skip)
            .Take(take)
            .Select(item =>
            {
                // A with-copy is used so the loaded item keeps its input summary, samples and
                // evidence. Only the page entry loses them.
                // Diagnostics are cleared unless they were asked for, which keeps inventory pages
                // small by default. The copy's other fields stay shared with the loaded item.
                return item with
                {
                    InputSummary = null,
                    ItemSamples = [],
                    EvidenceSummary = null,
                    Diagnostics = includeDiagnostics ? item.Diagnostics : Array.Empty<ExtractorCertificationDiagnostic>()
                };
            })
            .ToArray();

        // Items.Count is reported as the unfiltered total and filtered.Length as the match count.
        // More pages exist when skip plus this page's length is still below the match count. With
        // skip 0, take 100 and 150 matches, 100 < 150 reports more.
        return new RemoteOpsExtractorHealthInventoryResult(
            load.WorkspaceName,
            load.WorkspacePath,
            load.WorkspaceOpen,
            load.StoreOpen,
            load.GeneratedAt,
            load.StaleAfter,
            load.DescriptorCount,
            load.RunRecordCount,
            load.ResultRecordCount,
            load.LatestRecordCount,
            load.OrphanRecordCount,
            load.Items.Count,
            filtered.Length,
            skip,
            take,
            skip + page.Length < filtered.Length,
            CreateDiagnosticsSummary(load.Diagnostics),
            page);
    }

    public RemoteOpsExtractorHealthDetailResult GetHealth(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "includeDiagnostics", "staleAfterDays");
        var id = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "id");
        // Unlike the inventory listing, the detail call includes diagnostics unless the caller
        // turns them off.
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        var load = Load(parameters);
        // The lookup is case-insensitive and takes the first match. An unknown id does not throw:
        // item stays null and the result reports not found.
        var item = load.Items.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.OrdinalIgnoreCase));

        // The result echoes the id exactly as requested, which can differ in case from the stored
        // Id.
        return new RemoteOpsExtractorHealthDetailResult(
            load.WorkspaceName,
            load.WorkspacePath,
            load.WorkspaceOpen,
            load.StoreOpen,
            load.GeneratedAt,
            load.StaleAfter,
            item is not null,
            id,
            item is null
                ? null
                : includeDiagnostics
                    ? item
                    : item with { Diagnostics = Array.Empty<ExtractorCertificationDiagnostic>() },
            CreateDiagnosticsSummary(load.Diagnostics));
    }

    public RemoteOpsExtractorCertificationRunsPage ListRuns(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "extractorId", "runId", "sourceKind", "origin", "pipelineRunId", "pipelineId", "search",
            "includeDiagnostics", "staleAfterDays");

        // Skip and take are only bounded here. The service does the paging, and the page reports
        // the service's own Skip, Take and HasMore values.
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, minValue: 0, maxValue: MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        // Diagnostics on each run are off by default. Staleness options still go through
        // GetReadOptions, so staleAfterDays is honored here as well.
        var history = _health.QueryRuns(new ExtractorCertificationRunHistoryQuery(
            skip,
            take,
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "origin"),
            RemoteOpsParameterReader.GetStringParam(parameters, "pipelineRunId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "search"),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", false),
            GetReadOptions(parameters)));

        return new RemoteOpsExtractorCertificationRunsPage(
            history.Health.WorkspaceName,
            history.Health.WorkspacePath,
            history.Health.StoreOpen,
            history.TotalCount,
            history.FilteredCount,
            history.Skip,
            history.Take,
            history.HasMore,
            CreateDiagnosticsSummary(history.Health.Diagnostics),
            history.Items);
    }

    public RemoteOpsExtractorCertificationResultsPage ListResults(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "recordKind", "extractorId", "runId", "status", "healthState", "sourceKind", "origin",
            "pipelineRunId", "pipelineId", "eligibleForExtractorLatest", "search", "includeDiagnostics", "staleAfterDays");

        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, minValue: 0, maxValue: MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        // Shares the paging and diagnostics defaults of ListRuns. It adds a record kind and an
        // optional eligibility filter, which stays null when absent instead of defaulting to
        // false.
        var history = _health.QueryResults(new ExtractorCertificationResultHistoryQuery(
            skip,
            take,
            GetResultRecordKind(parameters),
            RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "status"),
            RemoteOpsParameterReader.GetStringParam(parameters, "healthState"),
            RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "origin"),
            RemoteOpsParameterReader.GetStringParam(parameters, "pipelineRunId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "pipelineId"),
            GetOptionalBoolParam(parameters, "eligibleForExtractorLatest"),
            RemoteOpsParameterReader.GetStringParam(parameters, "search"),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", false),
            GetReadOptions(parameters)));

        return new RemoteOpsExtractorCertificationResultsPage(
            history.Health.WorkspaceName,
            history.Health.WorkspacePath,
            history.Health.StoreOpen,
            history.TotalCount,
            history.FilteredCount,
            history.Skip,
            history.Take,
            history.HasMore,
            CreateDiagnosticsSummary(history.Health.Diagnostics),
            history.Items);
    }

    /// <summary>
    /// A missing or blank recordKind means Result. Other values are trimmed and lowercased first,
    /// so " Latest " selects Latest. Anything outside the three names throws an invalid-params
    /// error that lists the allowed values.
    /// </summary>
    private static ExtractorCertificationResultRecordKind GetResultRecordKind(JsonElement? parameters)
    {
        var value = RemoteOpsParameterReader.GetStringParam(parameters, "recordKind");
        if (string.IsNullOrWhiteSpace(value))
            return ExtractorCertificationResultRecordKind.Result;

        return value.Trim().ToLowerInvariant() switch
        {
            "result" => ExtractorCertificationResultRecordKind.Result,
            "latest" => ExtractorCertificationResultRecordKind.Latest,
            "all" => ExtractorCertificationResultRecordKind.All,
            _ => throw RemoteOpsParameterReader.InvalidParams(
                "Parameter 'recordKind' must be one of: result, latest, all.",
                new { name = "recordKind", allowedValues = new[] { "result", "latest", "all" } })
        };
    }

    public RemoteOpsExtractorHealthValidationResult ValidateHealth(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take", "staleAfterDays");
        // Here take limits only the returned diagnostics list. With 250 diagnostics and take 100,
        // the summary still counts all 250 but only the first 100 are returned.
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var load = Load(parameters);

        return new RemoteOpsExtractorHealthValidationResult(
            load.WorkspaceName,
            load.WorkspacePath,
            load.WorkspaceOpen,
            load.StoreOpen,
            load.DescriptorCount,
            load.RunRecordCount,
            load.ResultRecordCount,
            load.LatestRecordCount,
            load.OrphanRecordCount,
            CreateDiagnosticsSummary(load.Diagnostics),
            load.Diagnostics.Take(take).ToArray(),
            CreateProvenanceSummary(load));
    }

    /// <summary>
    /// Shared by the three calls that work on the whole workspace, so they all see the same
    /// staleness window for a given staleAfterDays value.
    /// </summary>
    private ExtractorCertificationHealthReadResult Load(JsonElement? parameters)
    {
        return _health.ReadCurrentWorkspace(GetReadOptions(parameters));
    }

    private static ExtractorCertificationHealthReadOptions GetReadOptions(JsonElement? parameters)
    {
        // staleAfterDays must lie between 1 and 3650. When absent, the default window is converted
        // to whole days by an int cast, which truncates: a default of 36 hours would become 1 day.
        var staleAfterDays = RemoteOpsParameterReader.GetNullableIntParam(parameters, "staleAfterDays", minValue: 1, maxValue: 3650);
        return new ExtractorCertificationHealthReadOptions(
            TimeSpan.FromDays(staleAfterDays ?? (int)ExtractorCertificationHealthReadOptions.Default.StaleAfter.TotalDays),
            5000,
            MaxPageSize,
            8192,
            5,
            2048);
    }

    /// <summary>
    /// This is an iterator, so the parameters are read, and a bad boolean throws, only when
    /// enumeration starts. In ListHealth that happens at the ToArray call. Every supplied filter
    /// must pass for an item to be yielded.
    /// </summary>
    private static IEnumerable<ExtractorCertificationHealthRecord> ApplyHealthFilters(
        IEnumerable<ExtractorCertificationHealthRecord> source,
        JsonElement? parameters)
    {
        // Aliases are tried in order and the first non-null value wins, so "workflow" overrides
        // "workflowName" and "queue" overrides both queue aliases.
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ??
            RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        var queue = RemoteOpsParameterReader.GetStringParam(parameters, "queue") ??
            RemoteOpsParameterReader.GetStringParam(parameters, "queueName") ??
            RemoteOpsParameterReader.GetStringParam(parameters, "workerQueueName");
        var maturity = RemoteOpsParameterReader.GetStringParam(parameters, "maturity");
        // Health state and status are trimmed, lowercased and have hyphens turned into
        // underscores, so "Never-Certified " matches a stored "never_certified".
        var healthState = Normalize(RemoteOpsParameterReader.GetStringParam(parameters, "healthState"));
        var status = Normalize(RemoteOpsParameterReader.GetStringParam(parameters, "status"));
        // Source kind and origin are not normalized, and the checks below compare them ordinally,
        // so their case must match exactly.
        var sourceKind = RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind");
        var origin = RemoteOpsParameterReader.GetStringParam(parameters, "origin");
        var eligibleForLatest = GetOptionalBoolParam(parameters, "eligibleForExtractorLatest");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        var certifiable = GetOptionalBoolParam(parameters, "certifiable");
        // Either flag name turns on the stale-only filter.
        var staleOnly = RemoteOpsParameterReader.GetBoolParam(parameters, "stale", false) ||
            RemoteOpsParameterReader.GetBoolParam(parameters, "staleOnly", false);
        var neverCertifiedOnly = RemoteOpsParameterReader.GetBoolParam(parameters, "neverCertifiedOnly", false);
        var brokenOnly = RemoteOpsParameterReader.GetBoolParam(parameters, "brokenOnly", false);

        foreach (var item in source)
        {
            // A null or whitespace-only filter value leaves that filter off.
            if (!string.IsNullOrWhiteSpace(workflow) &&
                !string.Equals(item.WorkflowName, workflow, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(queue) &&
                !string.Equals(item.WorkerQueueName, queue, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(maturity) &&
                !string.Equals(item.Maturity, maturity, StringComparison.OrdinalIgnoreCase))
                continue;

            if (certifiable is not null && item.Certifiable != certifiable.Value)
                continue;

            if (!string.IsNullOrWhiteSpace(healthState) &&
                !string.Equals(item.HealthState, healthState, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(status) &&
                !string.Equals(item.LastStatus, status, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(sourceKind) &&
                !string.Equals(item.SourceKind, sourceKind, StringComparison.Ordinal))
                continue;

            if (!string.IsNullOrWhiteSpace(origin) &&
                !string.Equals(item.Origin, origin, StringComparison.Ordinal))
                continue;

            if (eligibleForLatest is not null && item.EligibleForExtractorLatest != eligibleForLatest.Value)
                continue;

            // Each shortcut flag demands one exact health state. Setting two of them, or pairing
            // one with a different healthState filter, matches nothing.
            if (staleOnly && !string.Equals(item.HealthState, "stale", StringComparison.OrdinalIgnoreCase))
                continue;

            if (neverCertifiedOnly && !string.Equals(item.HealthState, "never_certified", StringComparison.OrdinalIgnoreCase))
                continue;

            if (brokenOnly && !string.Equals(item.HealthState, "broken", StringComparison.OrdinalIgnoreCase))
                continue;

            // Search is checked last, after the cheaper equality filters have rejected what they
            // can.
            if (!MatchesHealthSearch(item, search))
                continue;

            yield return item;
        }
    }

    /// <summary>
    /// Absent, missing or JSON null gives null, meaning no filter. Only real JSON booleans are
    /// accepted, so a string such as "true" throws an invalid-params error.
    /// </summary>
    private static bool? GetOptionalBoolParam(JsonElement? parameters, string name)
    {
        var obj = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (obj is null || !obj.Value.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", new { name })
        };
    }

    /// <summary>
    /// A blank search matches everything. Otherwise the trimmed text is looked for as a
    /// case-insensitive substring in nine fields, stopping at the first hit.
    /// </summary>
    private static bool MatchesHealthSearch(ExtractorCertificationHealthRecord item, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return true;

        var needle = search.Trim();
        return Contains(item.Id, needle) ||
            Contains(item.Label, needle) ||
            Contains(item.Description, needle) ||
            Contains(item.WorkflowName, needle) ||
            Contains(item.WorkerQueueName, needle) ||
            Contains(item.LastStatus, needle) ||
            Contains(item.LatestActionNeeded, needle) ||
            Contains(item.LatestErrorClass, needle) ||
            Contains(item.LatestErrorMessage, needle);
    }

    private static bool Contains(string? value, string needle)
    {
        // A null field yields a null index, and comparing null with 0 is false, so a missing field
        // never matches.
        return value?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Blank input becomes null so the filter checks treat it as no filter.
    /// </summary>
    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return value.Trim().Replace('-', '_').ToLowerInvariant();
    }

    /// <summary>
    /// Only the Error, Warning and Info severities are counted. The final flag is true when there
    /// is at least one error, so two errors and one warning give (2, 1, 0, true).
    /// </summary>
    private static RemoteOpsExtractorDiagnosticsSummary CreateDiagnosticsSummary(
        IReadOnlyList<ExtractorCertificationDiagnostic> issues)
    {
        var errors = issues.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Error);
        var warnings = issues.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Warning);
        var informational = issues.Count(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Info);
        return new RemoteOpsExtractorDiagnosticsSummary(errors, warnings, informational, errors > 0);
    }

    /// <summary>
    /// Builds one row per distinct combination of source kind, origin and eligibility found in runs
    /// and results together. Rows are sorted ordinally by source kind, then origin, with eligible
    /// before ineligible. Each row counts its runs and its results in the results and latest
    /// collections. Results in any other collection still add a key but are counted in neither
    /// column.
    /// </summary>
    private static IReadOnlyList<RemoteOpsExtractorCertificationProvenanceSummary> CreateProvenanceSummary(
        ExtractorCertificationHealthReadResult result)
    {
        var keys = result.Runs
            .Select(run => new ProvenanceKey(run.SourceKind, run.Origin, run.EligibleForExtractorLatest))
            .Concat(result.Results.Select(record => new ProvenanceKey(
                record.SourceKind,
                record.Origin,
                record.EligibleForExtractorLatest)))
            .Distinct()
            .OrderBy(key => key.SourceKind, StringComparer.Ordinal)
            .ThenBy(key => key.Origin, StringComparer.Ordinal)
            .ThenByDescending(key => key.EligibleForExtractorLatest)
            .ToArray();

        return keys.Select(key => new RemoteOpsExtractorCertificationProvenanceSummary(
                key.SourceKind,
                key.Origin,
                key.EligibleForExtractorLatest,
                result.Runs.Count(run => Matches(run, key)),
                result.Results.Count(record => Matches(record, key) &&
                    string.Equals(record.Collection, "extractor-certification-results", StringComparison.Ordinal)),
                result.Results.Count(record => Matches(record, key) &&
                    string.Equals(record.Collection, "extractor-certification-latest", StringComparison.Ordinal))))
            .ToArray();
    }

    /// <summary>
    /// Uses the same ordinal string comparison as the record equality behind Distinct, so the
    /// counts line up with the keys.
    /// </summary>
    private static bool Matches(ExtractorCertificationRunRecord run, ProvenanceKey key)
    {
        return string.Equals(run.SourceKind, key.SourceKind, StringComparison.Ordinal) &&
            string.Equals(run.Origin, key.Origin, StringComparison.Ordinal) &&
            run.EligibleForExtractorLatest == key.EligibleForExtractorLatest;
    }

    private static bool Matches(ExtractorCertificationResultRecord record, ProvenanceKey key)
    {
        return string.Equals(record.SourceKind, key.SourceKind, StringComparison.Ordinal) &&
            string.Equals(record.Origin, key.Origin, StringComparison.Ordinal) &&
            record.EligibleForExtractorLatest == key.EligibleForExtractorLatest;
    }

    /// <summary>
    /// Being a record gives value equality, which is what lets Distinct merge identical keys from
    /// runs and results.
    /// </summary>
    private sealed record ProvenanceKey(string SourceKind, string Origin, bool EligibleForExtractorLatest);
}
