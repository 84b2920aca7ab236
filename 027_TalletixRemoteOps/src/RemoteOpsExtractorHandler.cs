/*
 * Answers three extractor requests for the open workspace: a filtered, paged inventory, a single
 * lookup by id, and a validation tally. Each public method checks parameter names first, then
 * requires an open workspace, then reads its parameters and loads the descriptors. Issues from
 * that load are matched to descriptors by id, ignoring case, and turned into a validation state,
 * error and warning counts and optional diagnostics. These static helpers are internal so the
 * stats handler can give policy items the same verdicts. List and get call LoadCurrentWorkspace,
 * while validate calls ReloadCurrentWorkspace.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// workspace.extractors.list/get/validate: the declared extractor descriptors of extractors.json,
/// without script source and without running anything.
/// </summary>
public sealed class RemoteOpsExtractorHandler
{
    /// <summary>
    /// Paging limits: the default and cap go to GetTakeParam, and MaxSkip bounds skip, so a huge
    /// skip is caught in parameter reading rather than reaching the query.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaxPageSize = 1000;
    private const int MaxSkip = 1_000_000;

    /// <summary>
    /// Supplies the open workspace. When it has none, RequireWorkspace throws before any descriptor
    /// load.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IExtractorDescriptorService _descriptors;

    public RemoteOpsExtractorHandler(IMcpWorkspaceServices workspaceServices, IExtractorDescriptorService descriptors)
    {
        _workspaceServices = workspaceServices;
        _descriptors = descriptors;
    }

    public RemoteOpsExtractorInventoryResult ListExtractors(JsonElement? parameters)
    {
        // The allowed names include aliases (workflow/workflowName,
        // queue/queueName/workerQueueName), so a caller may send any of them without being
        // rejected.
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "skip", "take", "includeDiagnostics", "workflow", "workflowName", "queue", "queueName", "workerQueueName", "maturity", "certifiable", "search");
        var workspace = RequireWorkspace();
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        // When both are sent, "workflow" wins over "workflowName".
        var workflow = RemoteOpsParameterReader.GetStringParam(parameters, "workflow") ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName");
        // The first non-null of queue, queueName and workerQueueName is used, in that order.
        var queue = RemoteOpsParameterReader.GetStringParam(parameters, "queue")
            ?? RemoteOpsParameterReader.GetStringParam(parameters, "queueName")
            ?? RemoteOpsParameterReader.GetStringParam(parameters, "workerQueueName");
        var maturity = RemoteOpsParameterReader.GetStringParam(parameters, "maturity");
        var search = RemoteOpsParameterReader.GetStringParam(parameters, "search");
        // Certifiable filtering happens only when the key is present. An omitted key leaves the
        // filter null and keeps every descriptor, while "certifiable": false keeps only
        // non-certifiable ones.
        bool? certifiable = RemoteOpsParameterReader.GetParamsObject(parameters) is { } obj && obj.TryGetProperty("certifiable", out _)
            ? RemoteOpsParameterReader.GetBoolParam(parameters, "certifiable")
            : null;

        var load = _descriptors.LoadCurrentWorkspace();
        // Filters combine with AND, and a null filter always passes. Search is a case-insensitive
        // substring test over id, label, description, profile, domain, workflow name and every
        // tag, and null fields are skipped by the "== true" check. For example, search "inv"
        // matches the label "Invoice parser".
        var filtered = load.Extractors.Where(descriptor =>
                Matches(descriptor.WorkflowName, workflow) &&
                Matches(descriptor.WorkerQueueName, queue) &&
                Matches(descriptor.Maturity, maturity) &&
                (certifiable is null || descriptor.Certifiable == certifiable.Value) &&
                (search is null || new[] { descriptor.Id, descriptor.Label, descriptor.Description, descriptor.Profile, descriptor.Domain, descriptor.WorkflowName }
                    .Concat(descriptor.Tags)
                    .Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)))
            .ToArray();
        // Sorting by id after filtering gives a stable order, so successive skip/take calls walk
        // the same sequence. Issues are looked up only for descriptors on the returned page.
        var page = filtered
            .OrderBy(descriptor => descriptor.Id, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .Select(descriptor => CreateInventoryItem(descriptor, IssuesFor(load, descriptor.Id), includeDiagnostics))
            .ToArray();

        // The result carries two counts: all loaded descriptors, and the filtered ones. hasMore is
        // computed in long; with 250 filtered, skip 100 and a page of 100 it is 200 < 250, so
        // true, and with skip 200 and a page of 50 it is 250 < 250, so false.
        return new RemoteOpsExtractorInventoryResult(
            workspace.Name,
            workspace.RootPath,
            load.Exists,
            load.ManifestPath,
            load.Extractors.Count,
            filtered.Length,
            skip,
            take,
            (long)skip + page.Length < filtered.Length,
            Summarize(load.Issues),
            page);
    }

    public RemoteOpsExtractorDetailResult GetExtractor(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "id", "includeDiagnostics");
        var workspace = RequireWorkspace();
        var id = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "id");
        var includeDiagnostics = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDiagnostics", true);
        var load = _descriptors.LoadCurrentWorkspace();
        // The id match ignores case and takes the first descriptor in load order, so with
        // duplicate ids the later ones are never returned.
        var descriptor = load.Extractors.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
        // An unknown id is not an error. The result reports found as false, echoes the requested
        // id and leaves the summary null, while still carrying the summary of all load issues.
        return new RemoteOpsExtractorDetailResult(
            workspace.Name,
            workspace.RootPath,
            load.Exists,
            load.ManifestPath,
            descriptor is not null,
            id,
            descriptor is null ? null : CreateSummary(descriptor, IssuesFor(load, descriptor.Id), includeDiagnostics),
            Summarize(load.Issues));
    }

    /// <summary>
    /// Reloads extractors.json so the verdict reflects the file on disk, not a cached copy.
    /// </summary>
    public RemoteOpsExtractorValidationResult ValidateExtractors(JsonElement? parameters)
    {
        // Take limits only how many diagnostics are returned. The counts and the summary still
        // cover every issue.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "take");
        var workspace = RequireWorkspace();
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageSize, MaxPageSize);
        var load = _descriptors.ReloadCurrentWorkspace();
        // A descriptor counts as invalid only when an Error-severity issue names its id. Issues
        // without an extractor id still appear in the summary but mark no descriptor invalid.
        var invalidIds = load.Issues
            .Where(issue => issue.Severity == ExtractorDescriptorIssueSeverity.Error && issue.ExtractorId is not null)
            .Select(issue => issue.ExtractorId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The valid count is the descriptors whose id is not in the invalid set, so warnings alone
        // do not lower it.
        return new RemoteOpsExtractorValidationResult(
            workspace.Name,
            workspace.RootPath,
            load.Exists,
            load.ManifestPath,
            load.Extractors.Count,
            load.Extractors.Count(descriptor => !invalidIds.Contains(descriptor.Id)),
            Summarize(load.Issues),
            load.Issues.Take(take).Select(ToDiagnostic).ToArray());
    }

    /// <summary>
    /// The detail view is fuller than the inventory item: it adds description, target domains,
    /// timeout and result defaults, certification settings and the history policy. A descriptor
    /// with no history policy reports the built-in one.
    /// </summary>
    internal static RemoteOpsExtractorSummary CreateSummary(ExtractorDescriptorRecord descriptor, IReadOnlyList<ExtractorDescriptorIssue> issues, bool includeDiagnostics) =>
        new(
            descriptor.Id,
            descriptor.Label,
            descriptor.SourcePath,
            descriptor.Profile!,
            descriptor.Domain!,
            descriptor.Source,
            descriptor.ExtractorRefs,
            descriptor.Description!,
            descriptor.WorkflowName!,
            descriptor.WorkerQueueName!,
            descriptor.ImplementationKind!,
            descriptor.ImplementationPath!,
            descriptor.ImplementationExport!,
            descriptor.Language!,
            descriptor.ImplementationPathIsSafe,
            descriptor.ImplementationPathExists,
            descriptor.TargetDomains,
            descriptor.SideEffects,
            descriptor.Tags,
            descriptor.Maturity,
            descriptor.Certifiable,
            descriptor.DefaultCertificationMode!,
            descriptor.DefaultTimeoutMs,
            descriptor.DefaultMaxResults,
            descriptor.QuickCertification,
            descriptor.CoverageCertification,
            descriptor.HistoryPolicy ?? ExtractorHistoryPolicy.BuiltIn,
            GetValidationState(issues),
            Count(issues, ExtractorDescriptorIssueSeverity.Error),
            Count(issues, ExtractorDescriptorIssueSeverity.Warning),
            includeDiagnostics ? issues.Select(ToDiagnostic).ToArray() : []);

    /// <summary>
    /// Compares ignoring case, and an issue whose ExtractorId is null never equals a descriptor id,
    /// so file-level issues attach to no descriptor.
    /// </summary>
    internal static IReadOnlyList<ExtractorDescriptorIssue> IssuesFor(ExtractorDescriptorLoadResult load, string extractorId) =>
        load.Issues.Where(issue => string.Equals(issue.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Any error gives "invalid", otherwise any warning gives "warning". Info-only or empty issue
    /// lists give "valid".
    /// </summary>
    internal static string GetValidationState(IReadOnlyList<ExtractorDescriptorIssue> issues) =>
        Count(issues, ExtractorDescriptorIssueSeverity.Error) > 0 ? "invalid"
        : Count(issues, ExtractorDescriptorIssueSeverity.Warning) > 0 ? "warning"
        : "valid";

    /// <summary>
    /// The severity name is lower-cased (Error becomes "error"), and a null id, field or source
    /// path is sent as an empty string so clients never see null there.
    /// </summary>
    internal static RemoteOpsExtractorDiagnostic ToDiagnostic(ExtractorDescriptorIssue issue) =>
        new(issue.Severity.ToString().ToLowerInvariant(), issue.Message, issue.ExtractorId ?? string.Empty, issue.ExtractorIndex, issue.Field ?? string.Empty, issue.SourcePath ?? string.Empty);

    /// <summary>
    /// Counts errors, warnings and infos across the given issues. The final flag is true exactly
    /// when the error count is above zero.
    /// </summary>
    internal static RemoteOpsExtractorDiagnosticsSummary Summarize(IReadOnlyList<ExtractorDescriptorIssue> issues)
    {
        var errors = Count(issues, ExtractorDescriptorIssueSeverity.Error);
        return new RemoteOpsExtractorDiagnosticsSummary(errors, Count(issues, ExtractorDescriptorIssueSeverity.Warning), Count(issues, ExtractorDescriptorIssueSeverity.Info), errors > 0);
    }

    /// <summary>
    /// The inventory row leaves out description, target domains, timeouts, certification details
    /// and history policy, which only CreateSummary includes.
    /// </summary>
    private static RemoteOpsExtractorInventoryItem CreateInventoryItem(ExtractorDescriptorRecord descriptor, IReadOnlyList<ExtractorDescriptorIssue> issues, bool includeDiagnostics) =>
        new(
            descriptor.Id,
            descriptor.Label,
            descriptor.SourcePath,
            descriptor.Profile,
            descriptor.Domain,
            descriptor.Source,
            descriptor.ExtractorRefs,
            descriptor.WorkflowName,
            descriptor.WorkerQueueName,
            descriptor.ImplementationKind,
            descriptor.ImplementationPath,
            descriptor.ImplementationExport,
            descriptor.Language,
            descriptor.ImplementationPathIsSafe,
            descriptor.ImplementationPathExists,
            descriptor.SideEffects,
            descriptor.Tags,
            descriptor.Maturity,
            descriptor.Certifiable,
            descriptor.DefaultCertificationMode,
            GetValidationState(issues),
            Count(issues, ExtractorDescriptorIssueSeverity.Error),
            Count(issues, ExtractorDescriptorIssueSeverity.Warning),
            includeDiagnostics ? issues.Select(ToDiagnostic).ToArray() : []);

    private static int Count(IReadOnlyList<ExtractorDescriptorIssue> issues, ExtractorDescriptorIssueSeverity severity) =>
        issues.Count(issue => issue.Severity == severity);

    /// <summary>
    /// A null filter matches everything. Otherwise equality ignores case, so a descriptor whose
    /// field is null fails any non-null filter.
    /// </summary>
    private static bool Matches(string? value, string? filter) =>
        filter is null || string.Equals(value, filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws a WorkspaceUnavailable RPC error with workspaceOpen = false as data. Callers run
    /// RejectUnknownParams first, so a bad parameter name is reported even when no workspace is
    /// open.
    /// </summary>
    private Workspace RequireWorkspace() =>
        _workspaceServices.CurrentWorkspace
        ?? throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });
}
