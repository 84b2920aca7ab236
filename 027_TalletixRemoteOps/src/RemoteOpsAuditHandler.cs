/*
 * Serves read-only queries over audit entries whose source is remoteOps: a paged list, the detail
 * of one entry, and an aggregate summary. Each public method first checks parameter names against
 * its own allowed set. List and summary then build an McpAuditQuery through CreateQuery, so they
 * share the same filters, and pass it to the injected repository for counts, searches or grouped
 * counts. ToSummary and ToDetail map stored entries to the output records, and both use GetMethod
 * and ParseEffects to fill the method name and the effect list. The class keeps no state beyond
 * the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsAuditHandler(IMcpAuditRepository repository)
{
    /// <summary>
    /// Page size used when the caller sends no take; it and MaxPageSize are handed to the parameter
    /// reader for take, as MaxSkip is for skip.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 500;
    private const int MaxSkip = 1_000_000;
    /// <summary>
    /// Group limit passed to the repository for each summary breakdown; RecentHighRiskTake sets how
    /// many high-risk entries the summary fetches.
    /// </summary>
    private const int MaxSummaryGroups = 25;
    private const int RecentHighRiskTake = 10;

    public RemoteOpsAuditEntriesPage ListEntries(JsonElement? parameters)
    {
        // Checks names against the list set, which, unlike the summary set, includes skip and
        // take.
        RejectListParams(parameters);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var query = CreateQuery(parameters);
        // Total counts every remoteOps entry regardless of filters, while filteredTotal counts
        // only the matching ones, so a client can show both.
        var totalConfigured = repository.Count(new McpAuditQuery("remoteOps"));
        var filteredTotal = repository.Count(query);
        var items = repository.Search(query, skip, take).Select(ToSummary).ToArray();
        // HasMore compares the end of this page with the filtered count: skip 100, 50 items and
        // filteredTotal 200 give 150 < 200, so true; a final page ending at the total gives false.
        return new RemoteOpsAuditEntriesPage(items, totalConfigured, filteredTotal, skip, take, skip + items.Length < filteredTotal);
    }

    public RemoteOpsAuditEntryDetail GetEntry(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            ["id"]);
        var id = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "id");
        var entry = repository.GetById(id);
        // An entry from another source gets the same not-found error as a missing one, so this
        // method only exposes remoteOps entries; the source match is case-sensitive.
        if (entry == null || !string.Equals(entry.Source, "remoteOps", StringComparison.Ordinal))
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.InvalidParams, $"Remote Ops audit entry '{id}' was not found.", new { entryId = id });
        }

        return ToDetail(entry);
    }

    public RemoteOpsAuditSummary GetSummary(JsonElement? parameters)
    {
        RejectSummaryParams(parameters);
        var query = CreateQuery(parameters, includePaging: false);
        var total = repository.Count(query);
        // Each count reuses the caller's filters with one extra flag set, so if errorsOnly was
        // already true the errors count equals total.
        var errors = repository.Count(query with { ErrorsOnly = true });
        var denied = repository.Count(query with { DeniedOnly = true });
        var domainBlocked = repository.Count(query with { DomainBlockedOnly = true });
        // The risk filter replaces any risk the caller sent, and the recent list is the first
        // RecentHighRiskTake results in whatever order the repository's search returns.
        var highRiskQuery = query with { Risk = "high" };
        var recent = repository.Search(highRiskQuery, 0, RecentHighRiskTake).Select(ToSummary).ToArray();

        return new RemoteOpsAuditSummary(
            total,
            errors,
            denied,
            domainBlocked,
            CountBy(query, "method"),
            CountBy(query, "domain"),
            CountBy(query, "kind"),
            CountBy(query, "risk"),
            recent);
    }

    /// <summary>
    /// Asks the repository for at most MaxSummaryGroups groups and then drops blank keys, so the
    /// list can hold fewer than that limit even when more groups exist.
    /// </summary>
    private IReadOnlyList<RemoteOpsAuditCount> CountBy(McpAuditQuery query, string field) =>
        repository.CountBy(query, field, MaxSummaryGroups)
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .Select(pair => new RemoteOpsAuditCount(pair.Key, pair.Value))
            .ToArray();

    /// <summary>
    /// Builds the shared filter from request parameters with the source fixed to remoteOps, so
    /// callers cannot reach other sources' entries through it; from and to go through
    /// GetDateTimeParam.
    /// </summary>
    private static McpAuditQuery CreateQuery(JsonElement? parameters, bool includePaging = true)
    {
        return new McpAuditQuery(
            "remoteOps",
            RemoteOpsParameterReader.GetStringParam(parameters, "method"),
            RemoteOpsParameterReader.GetStringParam(parameters, "domain"),
            RemoteOpsParameterReader.GetStringParam(parameters, "kind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "risk"),
            GetEffectParam(parameters),
            GetEffectsParam(parameters),
            RemoteOpsParameterReader.GetBoolParam(parameters, "errorsOnly", false),
            null,
            null,
            RemoteOpsParameterReader.GetStringParam(parameters, "sessionId"),
            RemoteOpsParameterReader.GetStringParam(parameters, "taskId"),
            GetDateTimeParam(parameters, "from"),
            GetDateTimeParam(parameters, "to"),
            RemoteOpsParameterReader.GetStringParam(parameters, "query"));
    }

    private static string? GetEffectParam(JsonElement? parameters) =>
        RemoteOpsParameterReader.GetStringParam(parameters, "effect") is { } singleEffect
            ? singleEffect
            : null;

    /// <summary>
    /// Absent or null effects give null, a non-array or any non-string item raises InvalidParams,
    /// and blank strings are dropped while others are trimmed, so [" a ", ""] becomes ["a"] and an
    /// all-blank array gives null.
    /// </summary>
    private static IReadOnlyList<string>? GetEffectsParam(JsonElement? parameters)
    {
        var objectParams = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (!objectParams.HasValue || !objectParams.Value.TryGetProperty("effects", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'effects' must be an array.", new { param = "effects" });
        }

        var effects = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw RemoteOpsParameterReader.InvalidParams("Parameter 'effects' must contain only strings.", new { param = "effects" });
            }

            var effect = item.GetString();
            if (!string.IsNullOrWhiteSpace(effect))
            {
                effects.Add(effect.Trim());
            }
        }

        return effects.Count == 0 ? null : effects;
    }

    private static DateTime? GetDateTimeParam(JsonElement? parameters, string name)
    {
        var text = RemoteOpsParameterReader.GetStringParam(parameters, name);
        if (text == null)
        {
            return null;
        }

        // Any offset in the text is converted by UtcDateTime, so a time written with +02:00 comes
        // back two hours earlier; text without an offset is read as local time.
        if (DateTimeOffset.TryParse(text, out var value))
        {
            return value.UtcDateTime;
        }

        throw RemoteOpsParameterReader.InvalidParams(
            $"Parameter '{name}' must be an ISO-8601 date/time string.",
            new { param = name });
    }

    /// <summary>
    /// Missing domain, kind and risk become empty strings so the summary's non-nullable fields
    /// hold; the summary leaves out source, stored parameters and result, and workspace path.
    /// </summary>
    private static RemoteOpsAuditEntrySummary ToSummary(McpAuditEntry entry) =>
        new(
            entry.Id,
            entry.Timestamp,
            GetMethod(entry),
            entry.RemoteOpsDomain ?? string.Empty,
            entry.RemoteOpsKind ?? string.Empty,
            entry.RemoteOpsRisk ?? string.Empty,
            ParseEffects(entry.RemoteOpsEffectsJson),
            entry.IsError,
            entry.IsDenied,
            entry.IsDomainBlocked,
            entry.ErrorMessage,
            entry.DurationMs,
            entry.SessionId,
            entry.ClientInfo,
            entry.ConnectionId,
            entry.TaskId,
            entry.HostMode,
            entry.NodeId,
            entry.NodeName,
            entry.WorkspaceName,
            entry.ActiveWorkflowName);

    private static RemoteOpsAuditEntryDetail ToDetail(McpAuditEntry entry) =>
        new(
            entry.Id,
            entry.Timestamp,
            entry.Source,
            GetMethod(entry),
            entry.RemoteOpsDomain ?? string.Empty,
            entry.RemoteOpsKind ?? string.Empty,
            entry.RemoteOpsRisk ?? string.Empty,
            ParseEffects(entry.RemoteOpsEffectsJson),
            entry.Parameters,
            entry.Result,
            entry.IsError,
            entry.IsDenied,
            entry.IsDomainBlocked,
            entry.ErrorMessage,
            entry.DurationMs,
            entry.SessionId,
            entry.ClientInfo,
            entry.ConnectionId,
            entry.TaskId,
            entry.HostMode,
            entry.NodeId,
            entry.NodeName,
            entry.WorkspaceName,
            entry.WorkspacePath,
            entry.ActiveWorkflowName);

    /// <summary>
    /// Prefers the stored method; otherwise strips the RemoteOps: prefix from the tool name, so
    /// RemoteOps:ping gives ping and any other tool name is returned unchanged.
    /// </summary>
    private static string GetMethod(McpAuditEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.RemoteOpsMethod))
        {
            return entry.RemoteOpsMethod;
        }

        return entry.ToolName.StartsWith("RemoteOps:", StringComparison.Ordinal)
            ? entry.ToolName["RemoteOps:".Length..]
            : entry.ToolName;
    }

    /// <summary>
    /// Any parse failure, including non-array JSON, yields an empty list so one bad stored value
    /// cannot fail a whole page; a JSON null also ends as empty.
    /// </summary>
    private static IReadOnlyList<string> ParseEffects(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void RejectListParams(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            [
                "method",
                "domain",
                "kind",
                "risk",
                "effect",
                "effects",
                "errorsOnly",
                "sessionId",
                "taskId",
                "from",
                "to",
                "query",
                "skip",
                "take"]);
    }

    /// <summary>
    /// Same names as the list set minus skip and take, since the summary has no paging.
    /// </summary>
    private static void RejectSummaryParams(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(
            parameters,
            [
                "method",
                "domain",
                "kind",
                "risk",
                "effect",
                "effects",
                "errorsOnly",
                "sessionId",
                "taskId",
                "from",
                "to",
                "query",
            ]);
    }
}
