/*
 * Builds certification plans from descriptors and a request, and reads a running plan back as
 * paged status. SelectDescriptors picks and caps the extractors, ResolvePlanMode works from that
 * selection, and ResolveLimits sets run-wide limits. CreatePlanItem then gives each extractor its
 * own limits, layering the request over the descriptor's mode options over the run limits, and
 * adds linked stages for its linked certification refs. CreatePlanResult hashes the plan content,
 * excluding creation time and workspace identity. CreateStatus copies a CertificationRunState
 * under its lock into one result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using ExtractorDescriptorIssueSeverity = Talletix.Data.ExtractorDescriptorIssueSeverity;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    /// <summary>Blank gives the fallback; "quick" and "coverage" are the modes; anything else is refused.</summary>
    private static string ResolveRequestedModeOrDefault(string? mode, string fallback)
        => TrimToNull(mode)?.ToLowerInvariant() switch
        {
            null => fallback,
            "quick" => "quick",
            "coverage" => "coverage",
            _ => throw new InvalidOperationException($"Unsupported certification mode '{mode}'; use quick or coverage.")
        };

    /// <summary>
    /// Without a requested mode the selected extractors' shared default applies, else quick. A
    /// coverage plan warns for each extractor whose descriptor configures no coverage bounds.
    /// </summary>
    private static string ResolvePlanMode(string? requested, IReadOnlyList<ExtractorDescriptorRecord> selected, List<ExtractorCertificationDiagnostic> diagnostics)
    {
        // Defaults are trimmed and lowercased before Distinct. For example, "Coverage", " coverage
        // " and null give two values, coverage and null, so there is no shared default. A
        // descriptor without a default counts as a distinct null.
        var defaults = selected.Select(descriptor => TrimToNull(descriptor.DefaultCertificationMode)?.ToLowerInvariant()).Distinct().ToArray();
        // The list pattern matches only one distinct non-null default, and that default is used
        // only if it is quick or coverage; an empty selection also falls back to quick. A
        // requested mode still overrides this, and an unknown requested mode throws.
        var mode = ResolveRequestedModeOrDefault(requested, defaults is [{ } shared] && shared is "quick" or "coverage" ? shared : "quick");
        if (mode == "coverage")
        {
            // Warns once per unconfigured descriptor, whether coverage was requested or came from
            // the shared default.
            foreach (var descriptor in selected.Where(descriptor => !descriptor.CoverageCertification.Configured))
            {
                diagnostics.Add(new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Warning,
                    "Coverage certification is not configured for this extractor; run limits apply.", descriptor.Id, Field: "coverageCertification"));
            }
        }
        return mode;
    }

    /// <summary>
    /// A missing MaxExtractors takes the default; 0 becomes 1, and anything above
    /// AbsoluteMaxExtractors is cut to it.
    /// </summary>
    private static int ResolveMaxExtractors(ExtractorCertificationPlanRequest request)
        => Math.Clamp(request.MaxExtractors ?? DefaultMaxExtractors, 1, AbsoluteMaxExtractors);

    /// <summary>
    /// Named ids are taken in the order given (an unknown id is an error diagnostic); without ids
    /// every enabled, certifiable extractor is selected. Past maxExtractors the rest are left out.
    /// </summary>
    private static IReadOnlyList<ExtractorDescriptorRecord> SelectDescriptors(
        IReadOnlyList<ExtractorDescriptorRecord> descriptors,
        IReadOnlyList<string>? extractorIds,
        int maxExtractors,
        List<ExtractorCertificationDiagnostic> diagnostics)
    {
        var selected = new List<ExtractorDescriptorRecord>();
        // Null means no ids were named, which differs from an empty list: an empty list selects
        // nothing.
        if (extractorIds is null)
        {
            // Disabled or non-certifiable descriptors are skipped only here. Explicitly named ids
            // are kept regardless and later show up as blocking reasons in their plan items.
            selected.AddRange(descriptors.Where(descriptor => descriptor.Enabled && descriptor.Certifiable));
        }
        else
        {
            // Blank ids are dropped, and ids that differ only in case count once, keeping the
            // first spelling.
            foreach (var id in extractorIds.Select(TrimToNull).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // If two descriptors share an id ignoring case, the first in descriptor order
                // wins.
                var descriptor = descriptors.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase));
                if (descriptor is null)
                    diagnostics.Add(new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Error, $"Extractor '{id}' was not found.", id));
                else
                    selected.Add(descriptor);
            }
        }

        // Unknown ids never reach the list, so they don't count toward the cap. Example: 12
        // selected with maxExtractors 10 warns about 2 and keeps the first 10 in selection order.
        if (selected.Count > maxExtractors)
        {
            diagnostics.Add(new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Warning,
                $"{selected.Count - maxExtractors} extractor(s) were left out by maxExtractors={maxExtractors}."));
            selected.RemoveRange(maxExtractors, selected.Count - maxExtractors);
        }
        return selected;
    }

    /// <summary>Run-wide limits: the request's value clamped to its bounds, else the mode's default.</summary>
    private static ExtractorCertificationRunLimits ResolveLimits(ExtractorCertificationPlanRequest request, string mode)
    {
        // Any mode other than coverage gets the quick defaults.
        var quick = mode != "coverage";
        // Out-of-range request values are clamped, not rejected: TimeoutMs 200 becomes 1000, and
        // MaxSamples -1 becomes 0. Coverage requires a complete traversal by default and quick
        // does not, unless the request says otherwise.
        return new ExtractorCertificationRunLimits(
            Math.Clamp(request.TimeoutMs ?? DefaultTimeoutMs, 1000, MaxTimeoutMs),
            Math.Clamp(request.MaxItems ?? (quick ? DefaultQuickMaxItems : DefaultCoverageMaxItems), 1, ExtractorCertificationLimits.AbsoluteMaxItems),
            Math.Clamp(request.MaxSamples ?? DefaultMaxSamples, 0, MaxSamples),
            Math.Clamp(request.MaxSampleBytes ?? DefaultMaxSampleBytes, 256, MaxSampleBytes),
            Math.Clamp(request.MaxEvidenceBytes ?? DefaultMaxEvidenceBytes, 1024, MaxEvidenceBytes),
            Math.Clamp(request.MaxDiagnostics ?? DefaultMaxDiagnostics, 1, MaxDiagnostics),
            Math.Clamp(request.MaxPages ?? (quick ? DefaultQuickMaxPages : DefaultCoverageMaxPages), 1, MaxPages),
            Math.Clamp(request.MaxSections ?? (quick ? DefaultQuickMaxSections : DefaultCoverageMaxSections), 1, MaxSections),
            request.RequireTraversalComplete ?? !quick,
            Math.Clamp(request.MaxApiConcurrency ?? DefaultMaxApiConcurrency, 1, MaxApiConcurrency),
            Math.Clamp(request.MaxBrowserConcurrency ?? DefaultMaxBrowserConcurrency, 1, MaxBrowserConcurrency));
    }

    /// <summary>
    /// Descriptor errors and warnings map to the same diagnostic severities; any other severity
    /// becomes Info.
    /// </summary>
    private static ExtractorCertificationDiagnostic ConvertDescriptorIssue(ExtractorDescriptorIssue issue)
        => new(issue.Severity switch
            {
                ExtractorDescriptorIssueSeverity.Error => ExtractorCertificationDiagnosticSeverity.Error,
                ExtractorDescriptorIssueSeverity.Warning => ExtractorCertificationDiagnosticSeverity.Warning,
                _ => ExtractorCertificationDiagnosticSeverity.Info
            },
            issue.Message, issue.ExtractorId, Field: issue.Field);

    /// <summary>The implementation path relative to the workspace root (descriptors give it relative to their own file).</summary>
    private string? ResolveImplementationPath(ExtractorDescriptorRecord descriptor)
    {
        var workspace = _workspaceServices.CurrentWorkspace;
        // Returns null without an open workspace, when the descriptor marks its path unsafe, or
        // when the path is blank. Callers turn null into an empty string.
        if (workspace is null || !descriptor.ImplementationPathIsSafe || string.IsNullOrWhiteSpace(descriptor.ImplementationPath)) return null;
        // The implementation path is resolved against the descriptor file's folder, or against the
        // workspace root if that folder cannot be found.
        var folder = Path.GetDirectoryName(workspace.GetAbsolutePath(descriptor.SourcePath)) ?? workspace.RootPath;
        // Example: a descriptor at ext/a/descriptor.json naming ../shared/run.js gives
        // ext/shared/run.js. Backslashes become forward slashes so the result is the same on every
        // platform.
        return Path.GetRelativePath(workspace.RootPath, Path.GetFullPath(Path.Combine(folder, descriptor.ImplementationPath))).Replace('\\', '/');
    }

    /// <summary>
    /// Why a descriptor cannot be run here: disabled, not certifiable, no implementation file, or a
    /// browser extractor on a runtime without browser automation. Empty when it can run.
    /// </summary>
    private List<string> FindBlockingReasons(ExtractorDescriptorRecord descriptor, string executionFamily)
    {
        // Every reason is collected rather than stopping at the first, so one item can carry
        // several blocker diagnostics.
        var reasons = new List<string>();
        if (!descriptor.Enabled) reasons.Add("Extractor is disabled.");
        if (!descriptor.Certifiable) reasons.Add("Extractor is not marked certifiable.");
        if (!descriptor.ImplementationPathExists) reasons.Add("Extractor implementation file is missing or outside the workspace.");
        // Only the browser family is checked for runtime support, and it needs both the browser
        // automation and the tab manager.
        if (executionFamily == "browser" && (_browserAutomation is null || _tabManager is null))
            reasons.Add("Browser certification needs browser automation, which this runtime does not offer.");
        return reasons;
    }

    /// <summary>
    /// Builds one plan item. It is runnable only when FindBlockingReasons returns nothing, and each
    /// blocking reason is also recorded as a Blocker diagnostic on the item.
    /// </summary>
    private ExtractorCertificationPlanItem CreatePlanItem(
        ExtractorDescriptorRecord descriptor,
        ExtractorContractSummary? contract,
        string mode,
        ExtractorCertificationPlanRequest request,
        ExtractorCertificationRunLimits limits,
        bool storeOpen,
        IReadOnlyDictionary<string, ExtractorDescriptorRecord> descriptorsById,
        IReadOnlyDictionary<string, ExtractorContractSummary> contractsById)
    {
        // The request's limits win over the descriptor's mode options, which win over the run's
        // defaults.
        var options = mode == "coverage" ? descriptor.CoverageCertification : descriptor.QuickCertification;
        var family = Talletix.Data.ExtractorExecutionFamilyResolver.Resolve(descriptor);
        var blocking = FindBlockingReasons(descriptor, family);
        var diagnostics = blocking
            .Select(reason => new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Blocker, reason, descriptor.Id))
            .ToList();
        if (!storeOpen)
            diagnostics.Add(new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Warning, "Workspace operations repository is not open; results cannot be persisted.", descriptor.Id));
        // A request TimeoutMs wins outright, since it is already clamped in limits. Otherwise the
        // mode option applies, then the descriptor default, then the run limit. Example: no
        // request value, no option and a descriptor default of 500 gives Math.Clamp(500, 1000,
        // MaxTimeoutMs) = 1000.
        var timeoutMs = request.TimeoutMs is null ? Math.Clamp(options.TimeoutMs ?? descriptor.DefaultTimeoutMs ?? limits.TimeoutMs, 1000, MaxTimeoutMs) : limits.TimeoutMs;
        // Uses the same layering for the item cap: request, mode option, descriptor
        // DefaultMaxResults, then the run limit, bounded by AbsoluteMaxItems.
        var maxItems = request.MaxItems is null ? Math.Clamp(options.MaxResults ?? descriptor.DefaultMaxResults ?? limits.MaxItems, 1, ExtractorCertificationLimits.AbsoluteMaxItems) : limits.MaxItems;
        // Without a contract, placeholder input and output summaries named after the extractor
        // stand in, and pipeline readiness below becomes false.
        var inputEndpoint = contract?.InputEndpoint ?? new ExtractorContractEndpointSummary(descriptor.Id, "input", null, null, null, null, [], false);
        var outputEndpoint = contract?.OutputEndpoint ?? new ExtractorContractEndpointSummary(descriptor.Id, "output", null, null, null, null, [], false);
        // Linked stages receive this item's resolved timeout rather than the run limit.
        var linkedStages = CreateLinkedStages(descriptor, mode, limits, timeoutMs, descriptorsById, contractsById);
        // Pages, sections and the traversal flag layer the same way, but without a descriptor
        // default in between. The linked-certification-v1 marker is added only when the item has
        // linked stages.
        return new ExtractorCertificationPlanItem(
            descriptor.Id,
            descriptor.Label,
            descriptor.SourcePath,
            descriptor.Profile ?? string.Empty,
            descriptor.Source.Kind,
            descriptor.Source.Url ?? string.Empty,
            descriptor.Source.Label ?? string.Empty,
            descriptor.Description ?? string.Empty,
            descriptor.WorkflowName ?? string.Empty,
            descriptor.WorkerQueueName ?? string.Empty,
            descriptor.Source.Url ?? string.Empty,
            descriptor.Source.Label ?? string.Empty,
            string.Empty,
            descriptor.Maturity,
            descriptor.Certifiable,
            blocking.Count == 0,
            family,
            descriptor.ImplementationKind ?? "script",
            ResolveImplementationPath(descriptor) ?? string.Empty,
            descriptor.ImplementationExport ?? string.Empty,
            descriptor.Language ?? string.Empty,
            descriptor.TargetDomains,
            descriptor.SideEffects,
            mode,
            ["quick", "coverage"],
            descriptor.CoverageCertification.Configured,
            timeoutMs,
            maxItems,
            limits.MaxSamples,
            limits.MaxSampleBytes,
            limits.MaxEvidenceBytes,
            request.MaxPages is null ? Math.Clamp(options.MaxPages ?? limits.MaxPages, 1, MaxPages) : limits.MaxPages,
            request.MaxSections is null ? Math.Clamp(options.MaxSections ?? limits.MaxSections, 1, MaxSections) : limits.MaxSections,
            request.RequireTraversalComplete ?? options.RequireTraversalComplete ?? limits.RequireTraversalComplete,
            inputEndpoint,
            outputEndpoint,
            contract?.PipelineReady ?? false,
            true,
            linkedStages.Count > 0 ? ["linked-certification-v1"] : [],
            descriptor.SideEffects,
            diagnostics,
            linkedStages);
    }

    /// <summary>
    /// One stage per linked certification role: the target extractor is run on the detail page each
    /// sampled discovery item's "url" leads to, once that page's body is ready. Quick mode samples
    /// one item, coverage up to MaxSamples.
    /// </summary>
    private IReadOnlyList<ExtractorCertificationLinkedPlanStage> CreateLinkedStages(
        ExtractorDescriptorRecord parent,
        string mode,
        ExtractorCertificationRunLimits limits,
        int timeoutMs,
        IReadOnlyDictionary<string, ExtractorDescriptorRecord> descriptorsById,
        IReadOnlyDictionary<string, ExtractorContractSummary> contractsById)
    {
        var stages = new List<ExtractorCertificationLinkedPlanStage>();
        // Roles are sorted by ordinal key, so the stage order, and therefore the plan hash, does
        // not depend on the order of the refs map.
        foreach (var (role, targetId) in parent.LinkedCertificationRefs.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var target = descriptorsById.GetValueOrDefault(targetId);
            var contract = contractsById.GetValueOrDefault(targetId);
            // The target is checked as a browser extractor whatever its own family, because the
            // stage runs it on a loaded page. A missing target gives a single not-found blocker
            // instead.
            var blocking = target is null ? [$"Linked extractor '{targetId}' was not found."] : FindBlockingReasons(target, "browser");
            // The stage id joins parent, role and target; for example, parent list, role detail
            // and target item give linked:list:detail:item. Each stage's timeout is capped at
            // 30000 ms. Quick samples one item, while coverage samples MaxSamples but at least 1.
            // The {{...}} placeholders are stored as literal JSON strings.
            stages.Add(new ExtractorCertificationLinkedPlanStage(
                $"linked:{parent.Id}:{role}:{targetId}",
                parent.Id,
                role,
                targetId,
                target?.Label ?? targetId,
                target?.SourcePath ?? string.Empty,
                blocking.Count == 0,
                mode == "coverage" ? Math.Max(1, limits.MaxSamples) : 1,
                "{{item.url}}",
                new Dictionary<string, JsonElement>(StringComparer.Ordinal)
                {
                    ["url"] = JsonSerializer.SerializeToElement("{{navigation.finalUrl}}"),
                    ["renderedHtml"] = JsonSerializer.SerializeToElement("{{document.renderedHtml}}"),
                    ["parentItem"] = JsonSerializer.SerializeToElement("{{item}}")
                },
                ["url"],
                Math.Min(timeoutMs, 30000),
                3,
                500,
                ExtractorLinkedCertificationReadiness.ForSelector("body"),
                4 * 1024 * 1024,
                target is null ? string.Empty : ResolveImplementationPath(target) ?? string.Empty,
                target?.ImplementationExport ?? string.Empty,
                target?.Language ?? string.Empty,
                contract?.InputEndpoint?.SchemaPath ?? string.Empty,
                contract?.OutputEndpoint?.SchemaPath ?? string.Empty,
                [],
                ["linked-certification-v1"],
                blocking.Select(reason => new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Blocker, reason, parent.Id, Field: $"extractorRefs.{role}")).ToArray()));
        }
        return stages;
    }

    /// <summary>
    /// The plan hash covers mode, limits, items and inputs (not the time), so the same workspace
    /// and request give the same hash and a reviewed plan can be matched at start.
    /// </summary>
    private static ExtractorCertificationPlanResult CreatePlanResult(
        string? workspaceName,
        string? workspacePath,
        bool workspaceOpen,
        bool storeOpen,
        DateTimeOffset createdAt,
        string mode,
        ExtractorCertificationRunLimits limits,
        int requestedCount,
        IReadOnlyList<ExtractorCertificationPlanItem> items,
        IReadOnlyList<ExtractorCertificationDiagnostic> diagnostics,
        JsonElement? input,
        JsonElement? inputs)
    {
        // Creation time and workspace name and path are not hashed, so equal content gives an
        // equal hash. Any change to mode, limits, an item, its diagnostics or its linked stages,
        // or the inputs changes the hash.
        var hashed = JsonSerializer.SerializeToUtf8Bytes(new { mode, limits, items, input, inputs }, JsonOptions);
        // Runnable and non-runnable counts always add up to items.Count.
        var runnable = items.Count(item => item.Runnable);
        // Store collections are listed only when the store is open, matching the per-item warning
        // that results cannot be persisted.
        return new ExtractorCertificationPlanResult(
            workspaceName ?? string.Empty,
            workspacePath ?? string.Empty,
            workspaceOpen,
            storeOpen,
            createdAt,
            mode,
            limits,
            requestedCount,
            items.Count,
            runnable,
            items.Count - runnable,
            0,
            items.Count,
            false,
            items,
            diagnostics.ToArray(),
            "sha256:" + Convert.ToHexStringLower(SHA256.HashData(hashed)),
            storeOpen
                ? [ExtractorCertificationStoreCollections.Runs, ExtractorCertificationStoreCollections.Results, ExtractorCertificationStoreCollections.Latest]
                : []);
    }

    /// <summary>
    /// The run's state with its items in plan order, paged by skip/take (take at most 250). Status
    /// and health counts cover finished items only.
    /// </summary>
    private static ExtractorCertificationRunStatusResult CreateStatus(CertificationRunState state, int skip, int take)
    {
        // A negative skip becomes 0, and take is limited to MaxStatusTake. Take 0 returns an empty
        // page but still full counts.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 0, MaxStatusTake);
        // Holding the lock keeps items, active executions and diagnostics from changing
        // mid-snapshot. Each is copied to an array before the lock is released.
        lock (state.Sync)
        {
            // Items are listed in plan order, not dictionary order; a planned id missing from
            // Items would throw here.
            var items = state.Plan.Items.Select(item => state.Items[item.ExtractorId]).ToArray();
            // Only items accepted by IsTerminalItemState feed the finished count, the unhealthy
            // count and the status and health groupings.
            var terminal = items.Where(item => IsTerminalItemState(item.State)).ToArray();
            var active = state.ActiveExecutions.ToArray();
            var provenance = state.Provenance;
            // Blocked items are left out of the unhealthy count. For the more-pages flag, 10 items
            // with skip 5 and take 5 give false, and take 4 gives true. Active executions count as
            // browser work when BrowserInUse is set, otherwise as API work.
            return new ExtractorCertificationRunStatusResult(
                state.RunId,
                state.State,
                state.StartedAt,
                state.FinishedAt,
                state.Plan.Mode,
                state.Cancellation.IsCancellationRequested,
                items.Length,
                items.Count(item => item.State == "completed"),
                items.Count(item => item.State == "running"),
                items.Count(item => item.State == "failed"),
                items.Count(item => item.State == "cancelled"),
                items.Count(item => item.State == "blocked"),
                items.Count(item => item.State == "queued"),
                terminal.Length,
                terminal.Count(item => item.State != "blocked" && item.HealthState != ExtractorCertificationHealthStates.Healthy),
                state.Plan.Limits,
                skip,
                take,
                skip + take < items.Length,
                items.Skip(skip).Take(take).ToArray(),
                terminal.GroupBy(item => item.Status).ToDictionary(group => group.Key, group => group.Count()),
                terminal.GroupBy(item => item.HealthState).ToDictionary(group => group.Key, group => group.Count()),
                state.Diagnostics.Take(state.Plan.Limits.MaxDiagnostics).ToArray(),
                provenance.SourceKind,
                provenance.Origin,
                provenance.PipelineRunId,
                provenance.PipelineId,
                provenance.PipelineStageId,
                provenance.EligibleForExtractorLatest,
                provenance.LatestRollupReason,
                new ExtractorCertificationResourceStatus(
                    state.Plan.Limits.MaxApiConcurrency,
                    state.Plan.Limits.MaxBrowserConcurrency,
                    active.Count(pair => !pair.Value.BrowserInUse),
                    active.Count(pair => pair.Value.BrowserInUse),
                    active.Count(pair => pair.Value.TabId is not null),
                    active.Select(pair => pair.Key).ToArray(),
                    active.Select(pair => pair.Value.TaskId).OfType<string>().ToArray(),
                    active.Select(pair => pair.Value.TabId).OfType<string>().ToArray()),
                state.Plan.PlanHash);
        }
    }
}
