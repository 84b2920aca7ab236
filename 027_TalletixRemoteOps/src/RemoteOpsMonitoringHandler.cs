/*
 * Adapts JSON request parameters into queries and commands for monitoring targets, campaigns,
 * observations and findings, and shapes the service replies into remote-ops results. Each public
 * method first rejects parameter names outside its own list, then reads typed values through
 * RemoteOpsParameterReader, then calls one or more of the injected services. The history-backed
 * reads check the workspace's Operations object first. When it is null they return an empty or
 * not-found result flagged as closed, without querying history. Campaign start, campaign cancel
 * and finding update take a confirm flag plus a hash, and each has a separate preview call that
 * builds the same kind of request.
 */
using System.Globalization;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsMonitoringHandler
{
    /// <summary>
    /// Page-size limits per resource. History pages (observations and findings) have a default
    /// equal to their maximum, so a caller can narrow them but not widen them. AllTargetsPageSize
    /// applies only to the internal full scan in ReadAllTargets.
    /// </summary>
    private const int DefaultTargetPageSize = 100;
    private const int MaxTargetPageSize = 250;
    private const int DefaultHistoryPageSize = 10;
    private const int MaxHistoryPageSize = 10;
    private const int DefaultCampaignPageSize = 50;
    private const int MaxCampaignPageSize = 100;
    private const int MaxSkip = 1_000_000;
    private const int AllTargetsPageSize = 1000;

    /// <summary>
    /// Read-only collaborators set once in the constructor. The workspace services report the open
    /// workspace and its Operations handle, and the remaining three carry out target, campaign and
    /// history work.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IMonitoringTargetService _targets;
    private readonly IMonitoringCampaignService _campaigns;
    private readonly IMonitoringHistoryService _history;

    public RemoteOpsMonitoringHandler(
        IMcpWorkspaceServices workspaceServices,
        IMonitoringTargetService targets,
        IMonitoringCampaignService campaigns,
        IMonitoringHistoryService history)
    {
        _workspaceServices = workspaceServices;
        _targets = targets;
        _campaigns = campaigns;
        _history = history;
    }

    /// <summary>
    /// The dueOnly argument is ORed with the request's own dueOnly flag, so a caller of this method
    /// can force due-only filtering that the request cannot switch off. Diagnostics are stripped
    /// unless includeDiagnostics is true, which defaults to false here.
    /// </summary>
    public MonitoringTargetReadResult ListTargets(JsonElement? parameters, bool dueOnly = false)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "skip", "take", "id", "search", "targetKind", "lifecycle", "dueState", "enabled", "dueOnly", "asOf", "includeDiagnostics");
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", false);
        var result = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(
            RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip),
            RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTargetPageSize, MaxTargetPageSize),
            RemoteOpsParameterReader.GetStringParam(parameters, "id"),
            RemoteOpsParameterReader.GetStringParam(parameters, "search"),
            RemoteOpsParameterReader.GetStringParam(parameters, "targetKind"),
            RemoteOpsParameterReader.GetStringParam(parameters, "lifecycle"),
            RemoteOpsParameterReader.GetStringParam(parameters, "dueState"),
            ReadNullableBool(parameters, "enabled"),
            dueOnly || RemoteOpsParameterReader.GetBoolParam(parameters, "dueOnly", false),
            ReadDate(parameters, "asOf")));
        // Diagnostics are computed by the target service either way. This step only removes them
        // from the reply, at item level and result level.
        return includeDiagnostics ? result : WithoutDiagnostics(result);
    }

    /// <summary>
    /// Looks up one target by its required id and reports whether it was found and whether the id
    /// was ambiguous. Unlike ListTargets, diagnostics are included by default.
    /// </summary>
    public RemoteOpsMonitoringTargetDetailResult GetTarget(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "targetKind", "asOf", "includeDiagnostics");
        var id = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "id");
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        // Asks for at most two rows, which is enough to tell no match, one match and more than one
        // match apart without reading further.
        var result = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(
            0,
            2,
            id,
            null,
            RemoteOpsParameterReader.GetStringParam(parameters, "targetKind"),
            null,
            null,
            null,
            false,
            ReadDate(parameters, "asOf")));
        var items = includeDiagnostics
            ? result.Items
            : result.Items.Select(item => item with { Diagnostics = Array.Empty<MonitoringTargetDiagnostic>() }).ToArray();
        // The first flag is true when at least one target matched the id, and the second when two
        // came back. In the second case both candidates are returned so the caller can see the
        // clash.
        return new RemoteOpsMonitoringTargetDetailResult(
            result.WorkspaceName,
            result.WorkspaceOpen,
            result.OperationsOpen,
            result.GeneratedAt,
            items.Count > 0,
            items.Count > 1,
            id,
            items,
            includeDiagnostics ? result.Diagnostics : Array.Empty<MonitoringTargetDiagnostic>());
    }

    /// <summary>
    /// Summarises the health of every target as of asOf, which defaults to the current UTC time. It
    /// returns counts by kind and readiness, error and warning totals, and the most severe
    /// diagnostics up to take.
    /// </summary>
    public RemoteOpsMonitoringValidationResult ValidateTargets(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take", "asOf");
        var take = RemoteOpsParameterReader.GetIntParam(parameters, "take", DefaultTargetPageSize, 1, MaxTargetPageSize);
        var asOf = ReadDate(parameters, "asOf") ?? DateTimeOffset.UtcNow;
        var allTargets = ReadAllTargets(asOf);
        // A one-row read supplies the workspace header fields and the result-level diagnostics,
        // which the full scan does not collect.
        var first = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(0, 1, null, null, null, null, null, null, false, asOf));
        // Item-level and result-level diagnostics are merged, and Distinct drops repeats using the
        // diagnostic type's own equality. The counts below are taken over this merged set, not
        // over the trimmed list.
        var diagnostics = allTargets
            .SelectMany(item => item.Diagnostics)
            .Concat(first.Diagnostics)
            .Distinct()
            .ToArray();
        // Sorting by severity descending puts the highest severity value first, and ties are
        // ordered by target id ignoring case. With take 100 and 140 distinct diagnostics, only the
        // first 100 are returned.
        var allTopDiagnostics = diagnostics
            .OrderByDescending(item => item.Severity)
            .ThenBy(item => item.TargetId, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .ToArray();
        var errors = diagnostics.Count(item => item.Severity == MonitoringTargetDiagnosticSeverity.Error);
        var warnings = diagnostics.Count(item => item.Severity == MonitoringTargetDiagnosticSeverity.Warning);
        // The total diagnostic count takes the larger of the service's own count and the distinct
        // count. Truncation is reported when the service already truncated, or when take cut the
        // list, as in the 140-versus-100 case. Validity depends only on there being zero errors,
        // so warnings do not fail validation.
        return new RemoteOpsMonitoringValidationResult(
            first.WorkspaceName,
            first.WorkspaceOpen,
            first.OperationsOpen,
            first.GeneratedAt,
            allTargets.Count,
            allTargets.Count(item => item.TargetKind == "extractor"),
            allTargets.Count(item => item.TargetKind == "source"),
            allTargets.Count(item => item.DescriptorValid),
            allTargets.Count(item => item.ExecutionReady),
            allTargets.Count(item => item.MonitoringEligible),
            allTargets.Count(item => item.IngestionEligible),
            errors,
            warnings,
            Math.Max(first.DiagnosticCount, diagnostics.Length),
            first.DiagnosticsTruncated || diagnostics.Length > allTopDiagnostics.Length,
            errors == 0,
            allTopDiagnostics);
    }

    /// <summary>
    /// Plans a campaign without starting it. Parameter limits come from ReadPlanRequest.
    /// </summary>
    public MonitoringCampaignPlanResult PlanCampaign(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "targetIds", "dueOnly", "includeNotDue", "maxTargets", "maxApiConcurrency", "maxBrowserConcurrency", "skip", "take");
        return _campaigns.Plan(ReadPlanRequest(parameters));
    }

    /// <summary>
    /// The target selection and concurrency limits use the same defaults and bounds as
    /// ReadPlanRequest, so a plan and a start built from the same input describe the same campaign.
    /// Here confirm defaults to false. The confirmation hash and idempotency key are passed through
    /// unchecked, so any check on them happens in the campaign service.
    /// </summary>
    public MonitoringCampaignStartResult StartCampaign(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "targetIds", "dueOnly", "includeNotDue", "maxTargets", "maxApiConcurrency", "maxBrowserConcurrency", "confirm", "confirmationHash", "idempotencyKey");
        return _campaigns.Start(new MonitoringCampaignStartRequest(
            ReadTargetIds(parameters),
            RemoteOpsParameterReader.GetBoolParam(parameters, "dueOnly", true),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeNotDue", false),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxTargets", 25, 1, 500),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxApiConcurrency", 4, 1, 8),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxBrowserConcurrency", 1, 1, 2),
            RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
            RemoteOpsParameterReader.GetStringParam(parameters, "confirmationHash"),
            RemoteOpsParameterReader.GetStringParam(parameters, "idempotencyKey")));
    }

    /// <summary>
    /// Pages through one campaign's status using the target page-size limits.
    /// </summary>
    public MonitoringCampaignStatusResult GetCampaignStatus(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "campaignId", "skip", "take");
        return _campaigns.GetStatus(
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "campaignId"),
            RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip),
            RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTargetPageSize, MaxTargetPageSize));
    }

    /// <summary>
    /// Produces a cancel preview for the campaign. Any hash a later CancelCampaign sends comes from
    /// the caller, because this handler keeps no state between calls.
    /// </summary>
    public MonitoringCampaignCancelPreviewResult PreviewCancelCampaign(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "campaignId");
        return _campaigns.PreviewCancel(RemoteOpsParameterReader.GetRequiredStringParam(parameters, "campaignId"));
    }

    public MonitoringCampaignCancelResult CancelCampaign(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "campaignId", "confirm", "previewHash");
        return _campaigns.Cancel(new MonitoringCampaignCancelRequest(
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "campaignId"),
            RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
            RemoteOpsParameterReader.GetStringParam(parameters, "previewHash")));
    }

    /// <summary>
    /// When Operations is null, the empty page echoes the requested skip and take with a total of
    /// 0. Otherwise the page reports the skip and take returned by the history service, which may
    /// differ from the request.
    /// </summary>
    public RemoteOpsMonitoringCampaignPage ListCampaigns(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "state", "skip", "take");
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultCampaignPageSize, MaxCampaignPageSize);
        if (operations is null)
        {
            return new RemoteOpsMonitoringCampaignPage(workspace?.Name, workspace is not null, false, 0, skip, take, false, Array.Empty<MonitoringCampaignSummaryRecord>());
        }
        var page = _history.QueryCampaignSummaries(new MonitoringCampaignQuery
        {
            State = RemoteOpsParameterReader.GetStringParam(parameters, "state"),
            Skip = skip,
            Take = take
        });
        return new RemoteOpsMonitoringCampaignPage(workspace?.Name, workspace is not null, true, page.TotalCount, page.Skip, page.Take, page.HasMore, page.Items);
    }

    /// <summary>
    /// Campaign status is fetched only when a history summary exists for the id. An unknown id
    /// therefore yields found=false with both summary and status null, and the campaign service is
    /// never asked.
    /// </summary>
    public RemoteOpsMonitoringCampaignDetailResult GetCampaign(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "campaignId", "skip", "take");
        var campaignId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "campaignId");
        var workspace = _workspaceServices.CurrentWorkspace;
        if (_workspaceServices.Operations is null)
        {
            return new RemoteOpsMonitoringCampaignDetailResult(workspace?.Name, workspace is not null, false, false, null, null);
        }
        var summary = _history.GetCampaignSummary(campaignId);
        return new RemoteOpsMonitoringCampaignDetailResult(
            workspace?.Name,
            workspace is not null,
            true,
            summary is not null,
            summary,
            summary is null ? null : _campaigns.GetStatus(
                campaignId,
                RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip),
                RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTargetPageSize, MaxTargetPageSize)));
    }

    /// <summary>
    /// Observation pages use the history limits, so take is capped at 10. The from and to bounds go
    /// through ReadDate, and a malformed value throws before any query is made.
    /// </summary>
    public RemoteOpsMonitoringObservationPage ListObservations(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "campaignId", "targetId", "targetKind", "state", "status", "from", "to", "skip", "take");
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultHistoryPageSize, MaxHistoryPageSize);

        if (operations is null)
        {
            return new RemoteOpsMonitoringObservationPage(workspace?.Name, workspace is not null, false, 0, skip, take, false, Array.Empty<MonitoringObservationRecord>());
        }

        var page = _history.QueryObservations(new MonitoringObservationQuery
        {
            CampaignId = RemoteOpsParameterReader.GetStringParam(parameters, "campaignId"),
            TargetId = RemoteOpsParameterReader.GetStringParam(parameters, "targetId"),
            TargetKind = RemoteOpsParameterReader.GetStringParam(parameters, "targetKind"),
            State = RemoteOpsParameterReader.GetStringParam(parameters, "state"),
            Status = RemoteOpsParameterReader.GetStringParam(parameters, "status"),
            From = ReadDate(parameters, "from"),
            To = ReadDate(parameters, "to"),
            Skip = skip,
            Take = take
        });
        return new RemoteOpsMonitoringObservationPage(workspace?.Name, workspace is not null, true, page.TotalCount, page.Skip, page.Take, page.HasMore, page.Items);
    }

    /// <summary>
    /// History is consulted only when Operations is open. A closed workspace and a missing
    /// observation both give a null record, and the operations flag tells them apart.
    /// </summary>
    public RemoteOpsMonitoringObservationDetailResult GetObservation(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "observationId");
        var observationId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "observationId");
        var workspace = _workspaceServices.CurrentWorkspace;
        var record = _workspaceServices.Operations is null ? null : _history.GetObservation(observationId);
        return new RemoteOpsMonitoringObservationDetailResult(workspace?.Name, workspace is not null, _workspaceServices.Operations is not null, record is not null, record);
    }

    /// <summary>
    /// Same closed-workspace handling as ListObservations, with finding filters. Severity and state
    /// are passed as raw strings, so matching them is up to the history service.
    /// </summary>
    public RemoteOpsMonitoringFindingPage ListFindings(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "targetId", "targetKind", "kind", "severity", "state", "skip", "take");
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultHistoryPageSize, MaxHistoryPageSize);

        if (operations is null)
        {
            return new RemoteOpsMonitoringFindingPage(workspace?.Name, workspace is not null, false, 0, skip, take, false, Array.Empty<MonitoringFindingSummaryRecord>());
        }

        var page = _history.QueryFindingSummaries(new MonitoringFindingQuery
        {
            TargetId = RemoteOpsParameterReader.GetStringParam(parameters, "targetId"),
            TargetKind = RemoteOpsParameterReader.GetStringParam(parameters, "targetKind"),
            Kind = RemoteOpsParameterReader.GetStringParam(parameters, "kind"),
            Severity = RemoteOpsParameterReader.GetStringParam(parameters, "severity"),
            State = RemoteOpsParameterReader.GetStringParam(parameters, "state"),
            Skip = skip,
            Take = take
        });
        return new RemoteOpsMonitoringFindingPage(workspace?.Name, workspace is not null, true, page.TotalCount, page.Skip, page.Take, page.HasMore, page.Items);
    }

    /// <summary>
    /// Like GetObservation, a null record means either a closed workspace or an unknown finding id,
    /// and the operations flag tells the two apart.
    /// </summary>
    public RemoteOpsMonitoringFindingDetailResult GetFinding(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "findingId");
        var findingId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "findingId");
        var workspace = _workspaceServices.CurrentWorkspace;
        var record = _workspaceServices.Operations is null ? null : _history.GetFinding(findingId);
        return new RemoteOpsMonitoringFindingDetailResult(workspace?.Name, workspace is not null, _workspaceServices.Operations is not null, record is not null, record);
    }

    /// <summary>
    /// Builds the same request as UpdateFinding but fixes confirm to false and the preview hash to
    /// null, so the preview can never carry a confirmation.
    /// </summary>
    public MonitoringFindingUpdatePreviewResult PreviewFindingUpdate(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "findingId", "state", "actor");
        return _history.PreviewFindingUpdate(new MonitoringFindingUpdateRequest(
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "findingId"),
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "state"),
            RemoteOpsParameterReader.GetStringParam(parameters, "actor"),
            false,
            null));
    }

    /// <summary>
    /// Passes the caller's confirm flag and previewHash through unchanged. Comparing the hash with
    /// an earlier preview is left to the history service.
    /// </summary>
    public MonitoringFindingUpdateResult UpdateFinding(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "findingId", "state", "actor", "confirm", "previewHash");
        return _history.UpdateFinding(new MonitoringFindingUpdateRequest(
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "findingId"),
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "state"),
            RemoteOpsParameterReader.GetStringParam(parameters, "actor"),
            RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false),
            RemoteOpsParameterReader.GetStringParam(parameters, "previewHash")));
    }

    /// <summary>
    /// Collects every target by paging with AllTargetsPageSize, advancing skip by the number of
    /// items actually returned. For example, 2300 targets take reads at skip 0, 1000 and 2000, and
    /// the last read returns 300 items with HasMore false.
    /// </summary>
    private IReadOnlyList<MonitoringTargetRecord> ReadAllTargets(DateTimeOffset? asOf)
    {
        var result = new List<MonitoringTargetRecord>();
        var skip = 0;
        while (true)
        {
            var page = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(skip, AllTargetsPageSize, null, null, null, null, null, null, false, asOf));
            result.AddRange(page.Items);
            // Stopping on an empty page as well as on HasMore false ends the loop even if the
            // service keeps reporting more while returning nothing.
            if (!page.HasMore || page.Items.Count == 0) return result;
            skip += page.Items.Count;
        }
    }

    /// <summary>
    /// Uses record with-expressions, so the original result and its items are left untouched and
    /// only the copies lose their diagnostics.
    /// </summary>
    private static MonitoringTargetReadResult WithoutDiagnostics(MonitoringTargetReadResult result)
    {
        return result with
        {
            Items = result.Items.Select(item => item with { Diagnostics = Array.Empty<MonitoringTargetDiagnostic>() }).ToArray(),
            Diagnostics = Array.Empty<MonitoringTargetDiagnostic>()
        };
    }

    /// <summary>
    /// Unlike the skip parameters elsewhere, the plan's skip is bounded to 500, the same ceiling as
    /// maxTargets.
    /// </summary>
    private static MonitoringCampaignPlanRequest ReadPlanRequest(JsonElement? parameters)
    {
        return new MonitoringCampaignPlanRequest(
            ReadTargetIds(parameters),
            RemoteOpsParameterReader.GetBoolParam(parameters, "dueOnly", true),
            RemoteOpsParameterReader.GetBoolParam(parameters, "includeNotDue", false),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxTargets", 25, 1, 500),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxApiConcurrency", 4, 1, 8),
            RemoteOpsParameterReader.GetIntParam(parameters, "maxBrowserConcurrency", 1, 1, 2),
            RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, 500),
            RemoteOpsParameterReader.GetTakeParam(parameters, DefaultTargetPageSize, MaxTargetPageSize));
    }

    /// <summary>
    /// An absent or empty targetIds array becomes null, so an empty list reaches the campaign
    /// service as "no explicit selection" rather than as a list with no targets.
    /// </summary>
    private static IReadOnlyList<string>? ReadTargetIds(JsonElement? parameters)
    {
        var values = RemoteOpsParameterReader.GetStringArrayParam(parameters, "targetIds");
        return values.Count == 0 ? null : values;
    }

    /// <summary>
    /// Separates three cases: a missing or JSON-null value gives null, meaning no filter, and true
    /// or false give that value. Any other JSON kind, including the string "true", throws an
    /// invalid-params error naming the parameter.
    /// </summary>
    private static bool? ReadNullableBool(JsonElement? parameters, string name)
    {
        var obj = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (!obj.HasValue || !obj.Value.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return value.GetBoolean();
        throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", name);
    }

    /// <summary>
    /// Reads the value as a string and parses it with the invariant culture and RoundtripKind, so
    /// an explicit offset or trailing Z in the text is honoured. A missing parameter gives null,
    /// and text that does not parse throws an invalid-params error.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement? parameters, string name)
    {
        var text = RemoteOpsParameterReader.GetStringParam(parameters, name);
        if (text is null) return null;
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value))
            return value;
        throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be an ISO-8601 date-time.", name);
    }
}
