/*
 * Turns the workspace's monitoring targets into an ordered, capped plan in which each item says
 * whether its target can run, then records a confirmed plan as a campaign with one work item per
 * planned target, reports its status and cancels it. Plan reads every target page by page, chooses
 * and orders the candidates, builds each item through CreatePlanItem and hashes what the plan
 * contains. Start rebuilds the same plan from its own request and proceeds only when the caller's
 * hash matches. PreviewCancel hashes the campaign's current state, and Cancel recomputes that
 * preview and requires the same hash. Start and Cancel share one lock, so their checks and writes
 * do not interleave on one instance.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// Plans monitoring campaigns over the workspace's monitoring targets and records them, with one
/// work item per planned target, in the operations store. A start needs the confirmation hash of
/// the plan it was reviewed from; a cancel needs the hash of its preview. With the certification
/// service and the script runtime (as the registration wires them) a runner takes each started
/// campaign up, and the resumable ones of a workspace when it opens; without the certification
/// service started campaigns stay queued.
/// </summary>
public sealed partial class MonitoringCampaignService : IMonitoringCampaignService
{
    /// <summary>
    /// Page size for ReadAllTargets; each request skips the number of targets already read.
    /// </summary>
    private const int TargetPageSize = 1000;
    /// <summary>
    /// Upper bound for MaxTargets; Start also uses it as the take, so its plan's Items hold every
    /// planned item on one page.
    /// </summary>
    private const int MaxPlanTargets = 500;
    /// <summary>
    /// Upper bound for the page size of plan and status results.
    /// </summary>
    private const int MaxTake = 1000;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IMonitoringTargetService _targets;
    /// <summary>
    /// When set, the constructor subscribes to workspace changes and resumes campaigns, and Start
    /// hands each new campaign to Run.
    /// </summary>
    private readonly IExtractorCertificationService? _certification;
    private readonly ISourceMonitorDescriptorService? _sources;
    private readonly IScriptContextFactory? _contextFactory;
    private readonly ScriptTaskManager? _taskManager;
    private readonly IFileSystem _fileSystem;
    private readonly IBrowserTabManager? _tabManager;
    /// <summary>
    /// Guards Start and Cancel, so a check and the writes that follow it are not interleaved with
    /// another Start or Cancel.
    /// </summary>
    private readonly object _sync = new();

    public MonitoringCampaignService(WorkspaceServiceManager workspaceServices, IMonitoringTargetService targets, IExtractorCertificationService? certification = null,
        ISourceMonitorDescriptorService? sources = null, IScriptContextFactory? contextFactory = null, ScriptTaskManager? taskManager = null,
        IFileSystem? fileSystem = null, IBrowserTabManager? tabManager = null)
    {
        _workspaceServices = workspaceServices;
        _targets = targets;
        _certification = certification;
        (_sources, _contextFactory, _taskManager, _fileSystem, _tabManager) = (sources, contextFactory, taskManager, fileSystem ?? new PhysicalFileSystem(), tabManager);
        // Without the certification service nothing is resumed or subscribed, and campaigns are
        // only recorded.
        if (certification is null) return;
        // The handler is attached before the immediate call, so any later workspace change also
        // triggers ResumeCampaigns.
        _workspaceServices.WorkspaceServicesChanged += ResumeCampaigns;
        ResumeCampaigns();
    }

    public MonitoringCampaignPlanResult Plan(MonitoringCampaignPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var workspace = _workspaceServices.CurrentWorkspace;
        var operations = _workspaceServices.Operations;
        var diagnostics = new List<MonitoringTargetDiagnostic>();
        // A missing workspace or store is reported as an error diagnostic rather than thrown, and
        // a plan is still returned.
        if (workspace is null) diagnostics.Add(new(MonitoringTargetDiagnosticSeverity.Error, "Workspace is not open."));
        if (operations is null) diagnostics.Add(new(MonitoringTargetDiagnosticSeverity.Error, "The operations store is not open; a campaign cannot be recorded."));
        var targets = workspace is null ? [] : ReadAllTargets();

        // Explicit ids are all planned, runnable or not; without them only due targets are chosen
        // unless not-due targets are asked for too.
        IEnumerable<MonitoringTargetRecord> candidates;
        // Ids are compared case-insensitively. A repeated id is planned once, and every target
        // with a matching id is added.
        if (request.TargetIds is { Count: > 0 } ids)
        {
            var selected = new List<MonitoringTargetRecord>();
            foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var matches = targets.Where(target => string.Equals(target.Id, id, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0) diagnostics.Add(new(MonitoringTargetDiagnosticSeverity.Error, $"Monitoring target '{id}' was not found.", id));
                selected.AddRange(matches);
            }
            candidates = selected;
        }
        else
        {
            // With DueOnly=true and IncludeNotDue=false only Due targets are chosen; DueOnly=false
            // or IncludeNotDue=true lets every target through.
            candidates = targets.Where(target => target.DueState == MonitoringDueStates.Due || request.IncludeNotDue || !request.DueOnly);
        }

        // Targets without NextDueAt sort first, as MinValue, then the earliest due, with ties
        // broken by id. This fixed order drives both the ordinals and the hash.
        var ordered = candidates
            .OrderBy(target => target.NextDueAt ?? DateTimeOffset.MinValue)
            .ThenBy(target => target.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Example: MaxTargets 0 plans 1 target and 10000 plans 500. Ordinals start at 1.
        var planned = ordered.Take(Math.Clamp(request.MaxTargets, 1, MaxPlanTargets))
            .Select((target, index) => CreatePlanItem(index + 1, target, request))
            .ToArray();
        // Targets cut off by the cap are only reported as Info, so they do not fail the plan.
        if (ordered.Length > planned.Length)
            diagnostics.Add(new(MonitoringTargetDiagnosticSeverity.Info, $"{ordered.Length - planned.Length} target(s) beyond maxTargets were left out of the plan."));

        // Without a workspace or store nothing counts as runnable, so every planned item is
        // counted as blocked.
        var runnable = workspace is not null && operations is not null ? planned.Where(item => item.Runnable).ToArray() : [];
        // Concurrency values below 1 become 1 before they are hashed and returned.
        var maxApi = Math.Max(1, request.MaxApiConcurrency);
        var maxBrowser = Math.Max(1, request.MaxBrowserConcurrency);
        // The hash covers the root path, the concurrency pair and, in plan order, each item's
        // kind, id, mode, execution family and runnability. Labels, diagnostics, skip and take are
        // left out, so paging the plan never changes the hash.
        var hash = MonitoringHistoryService.Hash(string.Join("\n",
            new[] { workspace?.RootPath ?? string.Empty, $"{maxApi}/{maxBrowser}" }
                .Concat(planned.Select(item => $"{item.TargetKind}:{item.TargetId}:{item.Mode}:{item.ExecutionFamily}:{item.Runnable}"))));
        // Skip and take only page the returned items; the counts and the hash cover the whole
        // plan.
        var (skip, take) = (Math.Max(0, request.Skip), Math.Clamp(request.Take, 1, MaxTake));
        var page = planned.Skip(skip).Take(take).ToArray();
        return new MonitoringCampaignPlanResult(
            workspace?.Name ?? string.Empty, workspace is not null, operations is not null, DateTimeOffset.UtcNow, hash,
            ordered.Length, planned.Length, runnable.Length, planned.Length - runnable.Length,
            runnable.Count(item => item.ExecutionFamily == ExtractorCertificationExecutionFamilies.Api),
            runnable.Count(item => item.ExecutionFamily == ExtractorCertificationExecutionFamilies.Browser),
            maxApi, maxBrowser, skip, take, (long)skip + page.Length < planned.Length, page, diagnostics);
    }

    public MonitoringCampaignStartResult Start(MonitoringCampaignStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var now = DateTimeOffset.UtcNow;
        var operations = _workspaceServices.Operations;
        if (_workspaceServices.CurrentWorkspace is null || operations is null)
            return NotStarted(string.Empty, "Workspace and operations store must be open to start a monitoring campaign.", now);

        lock (_sync)
        {
            // A known idempotency key returns the existing campaign before any confirmation is
            // checked, so a retried start creates nothing new.
            if (!string.IsNullOrWhiteSpace(request.IdempotencyKey) && operations.GetMonitoringCampaignByIdempotencyKey(request.IdempotencyKey) is { } existing)
                return new(existing.CampaignId, false, true, existing.State, "A campaign with this idempotency key was already started.", existing.StartedAt, GetStatus(existing.CampaignId));

            // The plan is rebuilt from the start request's selection, so its hash matches only if
            // the targets and their runnability have not changed since review.
            var plan = Plan(new MonitoringCampaignPlanRequest(request.TargetIds, request.DueOnly, request.IncludeNotDue, request.MaxTargets,
                request.MaxApiConcurrency, request.MaxBrowserConcurrency, 0, MaxPlanTargets));
            // On a mismatch the message carries the current hash, which a caller can review and
            // resend.
            if (!request.Confirm || !string.Equals(request.ConfirmationHash, plan.ConfirmationHash, StringComparison.Ordinal))
                return NotStarted(string.Empty, $"Confirmation is required: review the plan and start with confirm=true and confirmationHash={plan.ConfirmationHash}.", now);
            if (plan.RunnableCount == 0)
                return NotStarted(string.Empty, "The plan has no runnable monitoring targets.", now);

            // Id example: a start at 2000-01-02 03:04:05 UTC gives monitoring-20000102030405-
            // followed by 32 hex digits.
            var campaignId = $"monitoring-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
            // If the store refuses the campaign, the method returns before any work item is
            // written.
            if (!operations.TryCreateMonitoringCampaign(new MonitoringCampaignUpsert
                {
                    CampaignId = campaignId,
                    State = MonitoringCampaignStates.Queued,
                    PlanJson = JsonSerializer.Serialize(new
                    {
                        plan.ConfirmationHash, plan.MaxApiConcurrency, plan.MaxBrowserConcurrency, plan.Items
                    }, JsonOptions),
                    ConfirmationHash = plan.ConfirmationHash,
                    IdempotencyKey = request.IdempotencyKey,
                    StartedAt = now
                }))
                return NotStarted(campaignId, "A monitoring campaign with the same identity already exists.", now);

            // Blocked items are stored too, already finished at the start time, so the status
            // counts cover the whole plan.
            foreach (var item in plan.Items)
            {
                var state = item.Runnable ? MonitoringCampaignWorkItemStates.Queued : MonitoringCampaignWorkItemStates.Blocked;
                operations.UpsertMonitoringCampaignWorkItem(new MonitoringCampaignWorkItemUpsert
                {
                    CampaignId = campaignId,
                    TargetId = item.TargetId,
                    TargetKind = item.TargetKind,
                    Ordinal = item.Ordinal,
                    ExecutionFamily = item.ExecutionFamily,
                    State = state,
                    PlanItemJson = JsonSerializer.Serialize(item, JsonOptions),
                    StatusJson = JsonSerializer.Serialize(new { state, item.DueState, item.DueReason }, JsonOptions),
                    FinishedAt = item.Runnable ? null : now
                });
            }
            // Run is called inside the lock and after every work item exists.
            if (_certification is not null) Run(operations, campaignId);
            // The reported state is Queued whether or not Run was called.
            return new(campaignId, true, false, MonitoringCampaignStates.Queued,
                $"Monitoring campaign queued with {plan.RunnableCount} runnable target(s) and {plan.BlockedCount} blocked.", now, GetStatus(campaignId));
        }
    }

    public MonitoringCampaignStatusResult GetStatus(string campaignId, int skip = 0, int take = 100)
    {
        (skip, take) = (Math.Max(0, skip), Math.Clamp(take, 1, MaxTake));
        var operations = _workspaceServices.Operations;
        // A closed store or a blank id yields a not-found result with zero counts.
        var campaign = operations is null || string.IsNullOrWhiteSpace(campaignId) ? null : operations.GetMonitoringCampaign(campaignId);
        if (campaign is null)
            return new(campaignId, false, string.Empty, false, null, null, 0, 0, 0, 0, 0, 0, 0, skip, take, false, []);

        // All work items are read so that the per-state counts cover the whole campaign; only the
        // page is limited by skip and take.
        var items = ReadWorkItems(operations!, campaign.CampaignId);
        int Count(string state) => items.Count(item => item.State == state);
        var page = items.Skip(skip).Take(take).ToArray();
        return new(campaign.CampaignId, true, campaign.State, campaign.CancellationRequested, campaign.StartedAt, campaign.FinishedAt, items.Count,
            Count(MonitoringCampaignWorkItemStates.Queued), Count(MonitoringCampaignWorkItemStates.Running), Count(MonitoringCampaignWorkItemStates.Completed),
            Count(MonitoringCampaignWorkItemStates.Failed), Count(MonitoringCampaignWorkItemStates.Cancelled), Count(MonitoringCampaignWorkItemStates.Blocked),
            skip, take, (long)skip + page.Length < items.Count, page);
    }

    public MonitoringCampaignCancelPreviewResult PreviewCancel(string campaignId)
    {
        var campaign = string.IsNullOrWhiteSpace(campaignId) ? null : _workspaceServices.Operations?.GetMonitoringCampaign(campaignId);
        if (campaign is null) return new(campaignId, false, false, string.Empty, string.Empty, "Monitoring campaign was not found.");
        // A campaign can be cancelled only while it is not in a terminal state and no cancellation
        // has been requested.
        var cancellable = !MonitoringCampaignStates.IsTerminal(campaign.State) && !campaign.CancellationRequested;
        // The hash includes UpdatedAt in round-trip format, so any update to the campaign after
        // the preview makes an older hash fail in Cancel.
        return new(campaign.CampaignId, true, cancellable, campaign.State,
            MonitoringHistoryService.Hash($"{campaign.CampaignId}\n{campaign.State}\n{campaign.CancellationRequested}\n{campaign.UpdatedAt:o}"),
            cancellable ? "Queued work items will be cancelled; running ones finish their current attempt."
                : campaign.CancellationRequested ? "Cancellation was already requested." : $"The campaign already ended ({campaign.State}).");
    }

    /// <summary>
    /// Queued work items are cancelled at once. The campaign ends cancelled unless an item is still
    /// running, in which case it is left cancelling for the runner to settle.
    /// </summary>
    public MonitoringCampaignCancelResult Cancel(MonitoringCampaignCancelRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_sync)
        {
            // The preview is recomputed under the lock, so the hash being compared matches the
            // state that is about to be changed.
            var preview = PreviewCancel(request.CampaignId);
            var operations = _workspaceServices.Operations;
            var campaign = preview.Found ? operations!.GetMonitoringCampaign(preview.CampaignId) : null;
            // Any failed check leaves the campaign untouched and only reports its current status.
            if (campaign is null || !preview.Cancellable || !request.Confirm || !string.Equals(request.PreviewHash, preview.PreviewHash, StringComparison.Ordinal))
                return new(request.CampaignId, preview.Found, campaign?.CancellationRequested ?? false, GetStatus(request.CampaignId));

            var now = DateTimeOffset.UtcNow;
            var items = ReadWorkItems(operations!, campaign.CampaignId);
            // Running and finished items keep their state; only queued ones are cancelled.
            foreach (var item in items.Where(item => item.State == MonitoringCampaignWorkItemStates.Queued))
                WriteWorkItem(operations!, item with
                {
                    State = MonitoringCampaignWorkItemStates.Cancelled,
                    StatusJson = JsonSerializer.Serialize(new { state = MonitoringCampaignWorkItemStates.Cancelled }, JsonOptions),
                    FinishedAt = now
                });
            // This uses the items read before the writes; the writes only change queued items, so
            // the running check is unaffected.
            var running = items.Any(item => item.State == MonitoringCampaignWorkItemStates.Running);
            // With a running item the campaign is written as Cancelling with no finish time;
            // otherwise it is written as Cancelled and finished now.
            WriteCampaign(operations!, campaign with { CancellationRequested = true },
                running ? MonitoringCampaignStates.Cancelling : MonitoringCampaignStates.Cancelled, running ? null : now);
            return new(campaign.CampaignId, true, true, GetStatus(campaign.CampaignId));
        }
    }

    /// <summary>
    /// Only a ready, monitoring-eligible target whose due state allows it runs; the reasons it may
    /// not are given as diagnostics on the item.
    /// </summary>
    private static MonitoringCampaignPlanItem CreatePlanItem(int ordinal, MonitoringTargetRecord target, MonitoringCampaignPlanRequest request)
    {
        // The target's own diagnostics are copied, so an error already on the target also blocks
        // the item.
        var diagnostics = target.Diagnostics.ToList();
        void Block(string message) => diagnostics.Add(new(MonitoringTargetDiagnosticSeverity.Error, message, target.Id, target.TargetKind));
        // Only the first readiness failure is reported, in the order descriptor, readiness,
        // eligibility.
        if (!target.DescriptorValid) Block("The target's descriptor is invalid.");
        else if (!target.ExecutionReady) Block("The target is not ready to execute (implementation missing, unsafe or disabled).");
        else if (!target.MonitoringEligible) Block("The target is not eligible for monitoring.");
        // Due-state checks are separate from readiness, so one item can carry two errors. A
        // Deferred target picked by explicit id is blocked only in due-only mode without
        // IncludeNotDue.
        if (target.DueState is MonitoringDueStates.Disabled or MonitoringDueStates.Retired or MonitoringDueStates.Backoff)
            Block($"The target is {target.DueState} ({target.DueReason}).");
        else if (target.DueState == MonitoringDueStates.Deferred && request.DueOnly && !request.IncludeNotDue)
            Block($"The target is not due until {target.NextDueAt:o}.");
        // An item is runnable only when it has no Error diagnostics; Info and other severities do
        // not block it.
        var runnable = diagnostics.All(item => item.Severity != MonitoringTargetDiagnosticSeverity.Error);
        // A target without an execution family is planned and counted as Api.
        return new(ordinal, target.Id, target.TargetKind, target.Label, target.ExecutionFamily ?? ExtractorCertificationExecutionFamilies.Api,
            target.Policy.Mode, target.DueState, target.DueReason, runnable, diagnostics);
    }

    private List<MonitoringTargetRecord> ReadAllTargets()
    {
        var targets = new List<MonitoringTargetRecord>();
        while (true)
        {
            var page = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(targets.Count, TargetPageSize));
            targets.AddRange(page.Items);
            // The loop also stops on an empty page, so a HasMore that stays true with no items
            // cannot make it loop forever.
            if (!page.HasMore || page.Items.Count == 0) return targets;
        }
    }

    private static List<MonitoringCampaignWorkItemRecord> ReadWorkItems(IOperationsRepository operations, string campaignId)
    {
        var items = new List<MonitoringCampaignWorkItemRecord>();
        while (true)
        {
            // Work items are read 500 at a time, each request skipping the number already read.
            var page = operations.ListMonitoringCampaignWorkItems(campaignId, items.Count, 500);
            items.AddRange(page.Items);
            if (!page.HasMore || page.Items.Count == 0) return items;
        }
    }

    /// <summary>
    /// With an empty id, GetStatus returns its not-found shape, so a refused start still carries a
    /// status.
    /// </summary>
    private MonitoringCampaignStartResult NotStarted(string campaignId, string message, DateTimeOffset now) =>
        new(campaignId, false, false, string.Empty, message, now, GetStatus(campaignId));
}
