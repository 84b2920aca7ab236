/*
 * Builds the target list on every call from the extractor and source monitor descriptors.
 * Descriptor issues become per-target diagnostics, and those diagnostics decide validity and
 * readiness. Evaluate then fills each target's last observation, from the monitoring latest index
 * or from certification health, and picks its due state. The list is filtered by the query, sorted
 * and paged. Manifest issues that name no target go into a separate list capped at MaxDiagnostics
 * entries. Nothing is cached between calls.
 */
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// The monitoring targets of the current workspace: every extractor of extractors.json and every
/// source monitor, each with its policy, readiness and due state. The last observation comes from
/// the operations store's monitoring latest index; an extractor never observed by monitoring falls
/// back to its latest certification.
/// </summary>
public sealed class MonitoringTargetService : IMonitoringTargetService
{
    /// <summary>
    /// Upper bound on a page size; Take is clamped into 1 to MaxTake.
    /// </summary>
    private const int MaxTake = 1000;
    /// <summary>
    /// Cap on returned workspace-wide diagnostics; the full count and a truncation flag are still
    /// reported.
    /// </summary>
    private const int MaxDiagnostics = 100;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IExtractorDescriptorService _extractors;
    private readonly ISourceMonitorDescriptorService _sources;
    private readonly IExtractorCertificationHealthService _health;

    public MonitoringTargetService(
        IMcpWorkspaceServices workspaceServices,
        IExtractorDescriptorService extractors,
        ISourceMonitorDescriptorService sources,
        IExtractorCertificationHealthService health)
    {
        _workspaceServices = workspaceServices;
        _extractors = extractors;
        _sources = sources;
        _health = health;
    }

    public MonitoringTargetReadResult ReadCurrentWorkspace(MonitoringTargetQuery query = null!)
    {
        query ??= new MonitoringTargetQuery();
        var now = DateTimeOffset.UtcNow;
        // AsOf lets a caller evaluate due states at another instant, while the result's generation
        // time stays the real current time.
        var asOf = query.AsOf ?? now;
        // A negative Skip becomes 0; a Take of 0 becomes 1 and one of 5000 becomes 1000.
        var skip = Math.Max(0, query.Skip);
        var take = Math.Clamp(query.Take, 1, MaxTake);
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        // With no workspace every count is zero and both lists are empty, but the result still
        // reports whether a store is open.
        if (workspace is null)
            return new(string.Empty, false, operations is not null, now, 0, 0, 0, 0, skip, take, false, 0, false, [], []);

        var extractors = _extractors.LoadCurrentWorkspace();
        var sources = _sources.LoadCurrentWorkspace();
        // Certification health is keyed by id without case. Only records whose descriptor exists
        // are kept, and when an id appears more than once the first record wins.
        var health = _health.ReadCurrentWorkspace(null!).Items
            .Where(item => item.DescriptorExists)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var targets = new List<MonitoringTargetRecord>();
        foreach (var descriptor in extractors.Extractors)
        {
            // Only issues naming this extractor, matched without case; an issue without its own
            // source path points at the descriptor's file.
            var diagnostics = extractors.Issues
                .Where(issue => string.Equals(issue.ExtractorId, descriptor.Id, StringComparison.OrdinalIgnoreCase))
                .Select(issue => new MonitoringTargetDiagnostic((MonitoringTargetDiagnosticSeverity)issue.Severity, issue.Message, descriptor.Id,
                    MonitoringTargetKinds.Extractor, issue.Field, issue.SourcePath ?? descriptor.SourcePath))
                .ToArray();
            // Any error-level diagnostic makes the descriptor invalid; warnings alone do not.
            var valid = diagnostics.All(item => item.Severity != MonitoringTargetDiagnosticSeverity.Error);
            // Ready needs a valid, enabled descriptor whose implementation path is both safe and
            // existing.
            var ready = valid && descriptor.Enabled && descriptor.ImplementationPathIsSafe && descriptor.ImplementationPathExists;
            // Maturity is matched exactly and with case against "deprecated" and "retired".
            var retired = descriptor.Maturity is "deprecated" or "retired";
            // Extractors get the default policy. The two flags after readiness are false for
            // retired extractors, and the observation fields start empty for Evaluate to fill. The
            // certification record is passed so that an extractor with no monitoring history can
            // fall back to it.
            targets.Add(Evaluate(new MonitoringTargetRecord(
                descriptor.Id, MonitoringTargetKinds.Extractor, descriptor.Label, descriptor.SourcePath, descriptor.Profile ?? string.Empty,
                descriptor.Source.Kind, descriptor.Source.Url, descriptor.Source.Label, ExtractorExecutionFamilyResolver.Resolve(descriptor),
                MonitoringPolicy.Default, valid, ready, ready && !retired, ready && !retired, string.Empty, string.Empty,
                null, null, null, null, null, null, null, null, 0, MonitoringObservationBases.None, diagnostics),
                retired, operations, health.GetValueOrDefault(descriptor.Id), asOf));
        }

        foreach (var source in sources.Targets)
        {
            // The source's own issues are joined with manifest issues naming its id; Distinct
            // drops an issue present in both lists, by the issue type's equality.
            var diagnostics = source.Issues
                .Concat(sources.Issues.Where(issue => issue.TargetId is not null && string.Equals(issue.TargetId, source.Id, StringComparison.OrdinalIgnoreCase)))
                .Distinct()
                .Select(issue => new MonitoringTargetDiagnostic((MonitoringTargetDiagnosticSeverity)issue.Severity, issue.Message, source.Id,
                    MonitoringTargetKinds.Source, issue.Field, issue.SourcePath ?? source.SourcePath))
                .ToArray();
            var valid = diagnostics.All(item => item.Severity != MonitoringTargetDiagnosticSeverity.Error);
            // No enabled check is made here; the policy's Enabled flag is checked later in
            // Evaluate.
            var ready = valid && source.ImplementationPathIsSafe && source.ImplementationPathExists;
            // A source monitor only watches signals of a source; it yields no items to ingest.
            targets.Add(Evaluate(new MonitoringTargetRecord(
                source.Id, MonitoringTargetKinds.Source, source.Label, source.SourcePath, source.Profile,
                source.Source.Kind, source.Source.Url, source.Source.Label, source.ExecutionFamily,
                source.MonitoringPolicy, valid, ready, ready, false, string.Empty, string.Empty,
                null, null, null, null, null, null, null, null, 0, MonitoringObservationBases.None, diagnostics),
                false, operations, null, asOf));
        }

        // Every filter must hold. String filters match without case, and Search is a substring
        // match over id, label, source path, profile and URL, skipping null fields.
        var filtered = targets.Where(target =>
                (query.Id is null || string.Equals(target.Id, query.Id, StringComparison.OrdinalIgnoreCase)) &&
                (query.TargetKind is null || string.Equals(target.TargetKind, query.TargetKind, StringComparison.OrdinalIgnoreCase)) &&
                (query.Lifecycle is null || string.Equals(Lifecycle(target), query.Lifecycle, StringComparison.OrdinalIgnoreCase)) &&
                (query.DueState is null || string.Equals(target.DueState, query.DueState, StringComparison.OrdinalIgnoreCase)) &&
                (query.Enabled is null || target.Policy.Enabled == query.Enabled.Value) &&
                (!query.DueOnly || target.DueState == MonitoringDueStates.Due) &&
                (query.Search is null || new[] { target.Id, target.Label, target.SourcePath, target.Profile, target.SourceUrl }
                    .Any(value => value?.Contains(query.Search, StringComparison.OrdinalIgnoreCase) == true)))
            .OrderBy(target => target.TargetKind, StringComparer.Ordinal)
            .ThenBy(target => target.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Paging applies after filtering, so Skip counts matching targets only.
        var page = filtered.Skip(skip).Take(take).ToArray();

        // The top-level list holds the workspace-wide diagnostics: manifest issues that name no target.
        var workspaceDiagnostics = extractors.Issues.Where(issue => issue.ExtractorId is null)
            .Select(issue => new MonitoringTargetDiagnostic((MonitoringTargetDiagnosticSeverity)issue.Severity, issue.Message, null,
                MonitoringTargetKinds.Extractor, issue.Field, issue.SourcePath ?? extractors.ManifestPath))
            .Concat(sources.Issues.Where(issue => issue.TargetId is null)
                .Select(issue => new MonitoringTargetDiagnostic((MonitoringTargetDiagnosticSeverity)issue.Severity, issue.Message, null,
                    MonitoringTargetKinds.Source, issue.Field, issue.SourcePath ?? sources.ManifestPath)))
            .ToArray();
        // The long cast keeps skip plus page length from overflowing. For 250 matches, skip 200
        // and take 100 the page holds 50, and 250 < 250 gives HasMore false.
        return new(workspace.Name, true, operations is not null, now, extractors.Extractors.Count, sources.Targets.Count,
            targets.Count, filtered.Length, skip, take, (long)skip + page.Length < filtered.Length,
            workspaceDiagnostics.Length, workspaceDiagnostics.Length > MaxDiagnostics, page, workspaceDiagnostics.Take(MaxDiagnostics).ToArray());
    }

    /// <summary>
    /// Fills the last observation and the due state. In order: an invalid descriptor, a retired
    /// extractor and a disabled policy decide alone; a failure streak at the policy's limit holds
    /// the target in backoff until it is observed by hand; otherwise the target is due once the
    /// policy interval has passed since its last observation, or at once when never observed.
    /// </summary>
    private static MonitoringTargetRecord Evaluate(
        MonitoringTargetRecord target,
        bool retired,
        IOperationsRepository? operations,
        ExtractorCertificationHealthRecord? certification,
        DateTimeOffset asOf)
    {
        // The latest entry is used only when its observation has the same target kind, so an
        // extractor and a source monitor sharing an id never take each other's observation.
        if (operations?.GetMonitoringLatest(target.Id) is { } latest && string.Equals(latest.Observation.TargetKind, target.TargetKind, StringComparison.OrdinalIgnoreCase))
        {
            // With a streak of 3 the query skips three observations and takes the fourth as the
            // last success; if there is none, LastSuccessfulAt stays null.
            var observation = latest.Observation;
            // The streak counts the newest observations that failed, so the one just past it is the
            // last success.
            var lastSuccess = latest.ConsecutiveFailureCount == 0 ? observation.ObservedAt
                : operations.QueryMonitoringObservations(new MonitoringObservationQuery { TargetId = target.Id, Skip = latest.ConsecutiveFailureCount, Take = 1 })
                    .Items.FirstOrDefault()?.ObservedAt;
            target = target with
            {
                LastObservedAt = observation.ObservedAt, LastSuccessfulAt = lastSuccess, LatestObservationId = observation.ObservationId,
                LatestMode = observation.Mode, LatestStatus = observation.Status, LatestHealthState = observation.HealthState,
                LatestItemCount = observation.ItemCount, ConsecutiveFailureCount = latest.ConsecutiveFailureCount,
                ObservationBasis = MonitoringObservationBases.Monitoring
            };
        }
        else if (certification?.LastTestedAt is not null)
        {
            // The certification fallback applies only when the record has a last test time. It
            // sets no observation id and leaves the failure streak at 0, so such a target cannot
            // enter backoff.
            target = target with
            {
                LastObservedAt = certification.LastTestedAt, LastSuccessfulAt = certification.LastValidatedAt, LatestMode = certification.LastMode,
                LatestStatus = certification.LastStatus, LatestHealthState = certification.HealthState, LatestItemCount = certification.LatestItemCount,
                ObservationBasis = MonitoringObservationBases.Certification
            };
        }

        var policy = target.Policy;
        // With a 60-minute interval, a last observation at 10:00 and asOf 10:30, the result is
        // Deferred with NextDueAt 11:00; from 11:00 on it is Due with that same NextDueAt. A
        // never-observed target is due at asOf, and a MaxConsecutiveFailures of 0 or less acts as
        // 1.
        var (state, reason, next) =
            !target.DescriptorValid ? (MonitoringDueStates.Invalid, "descriptor-invalid", (DateTimeOffset?)null)
            : retired ? (MonitoringDueStates.Retired, "extractor-retired", null)
            : !policy.Enabled ? (MonitoringDueStates.Disabled, "policy-disabled", null)
            : target.ConsecutiveFailureCount >= Math.Max(1, policy.MaxConsecutiveFailures) ? (MonitoringDueStates.Backoff, "max-consecutive-failures-reached", null)
            : target.LastObservedAt is null ? (MonitoringDueStates.Due, "never-observed", asOf)
            : target.LastObservedAt.Value.AddMinutes(policy.IntervalMinutes) is var dueAt && dueAt <= asOf ? (MonitoringDueStates.Due, "interval-elapsed", dueAt)
            : (MonitoringDueStates.Deferred, "interval-not-elapsed", dueAt);
        return target with { DueState = state, DueReason = reason, NextDueAt = next };
    }

    /// <summary>
    /// Only the retired due state maps to "retired"; invalid, disabled and backoff targets count as
    /// active for the lifecycle filter.
    /// </summary>
    private static string Lifecycle(MonitoringTargetRecord target) =>
        target.DueState == MonitoringDueStates.Retired ? "retired" : "active";
}
