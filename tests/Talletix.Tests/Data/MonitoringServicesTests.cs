using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Data;

/// <summary>
/// The certification-health and monitoring services over a real workspace and operations store.
/// The descriptor services stand in for extractors.json and source-monitors.json.
/// </summary>
public sealed class MonitoringServicesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-monitoring-" + Guid.NewGuid().ToString("N"));
    private readonly WorkspaceServiceManager _workspace = new();
    private readonly Extractors _extractors = new();
    private readonly Sources _sources = new();

    public MonitoringServicesTests()
    {
        Directory.CreateDirectory(_dir);
        _workspace.OnWorkspaceChanged(new Talletix.Data.Workspace(_dir));
    }

    public void Dispose()
    {
        _workspace.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private IOperationsRepository Ops => _workspace.Operations!;

    private static ExtractorDescriptorRecord Extractor(string id, bool ready = true) => new()
    {
        Id = id, Label = id, SourcePath = "extractors.json", Certifiable = true, Maturity = "stable",
        ImplementationPath = $"scripts/{id}.js", ImplementationPathIsSafe = true, ImplementationPathExists = ready
    };

    private void Latest(string extractorId, string health, DateTimeOffset at) =>
        Ops.UpsertDocument(ExtractorCertificationStoreCollections.Latest, $"latest:{extractorId}",
            $$"""{"schemaVersion":"extractor-certification-latest.v1","extractorId":"{{extractorId}}","runId":"run-1","mode":"quick","status":"qualified","healthState":"{{health}}","lastVerifiedAt":"{{at:o}}","itemCount":4,"itemSamples":[{"a":1},{"b":2}],"diagnostics":[{"severity":"warning","message":"slow"}]}""");

    [Fact]
    public void Certification_health_is_derived_from_latest_records_and_descriptors()
    {
        _extractors.Load = Load(Extractor("jobs"), Extractor("news"), Extractor("old") with { Maturity = "deprecated" });
        var now = DateTimeOffset.UtcNow;
        Ops.UpsertDocument(ExtractorCertificationStoreCollections.Runs, "run-1",
            """{"schemaVersion":"extractor-certification-run.v1","runId":"run-1","mode":"quick","selection":{"selectorValues":["jobs"]},"startedAt":"2026-01-01T00:00:00+00:00"}""");
        Ops.UpsertDocument(ExtractorCertificationStoreCollections.Results, "run-1:jobs",
            """{"extractorId":"jobs","runId":"run-1","mode":"quick","status":"qualified","healthState":"healthy","finishedAt":"2026-01-01T00:01:00+00:00"}""");
        Latest("jobs", "healthy", now.AddDays(-1));
        Latest("news", "healthy", now.AddDays(-30));
        Latest("gone", "broken", now);
        Ops.UpsertDocument(ExtractorCertificationStoreCollections.Latest, "latest:bad", "{not json");
        var health = new ExtractorCertificationHealthService(_workspace, _extractors);

        var read = health.ReadCurrentWorkspace(new ExtractorCertificationHealthReadOptions(TimeSpan.FromDays(7), MaxSamples: 1));

        var byId = read.Items.ToDictionary(item => item.Id);
        Assert.Equal(("healthy", 4, 1), (byId["jobs"].HealthState, byId["jobs"].LatestItemCount, byId["jobs"].ItemSamples.Count));
        Assert.Equal(ExtractorCertificationHealthStates.Stale, byId["news"].HealthState);
        Assert.Equal(ExtractorCertificationHealthStates.Deprecated, byId["old"].HealthState);
        Assert.True(byId["gone"].Orphan);
        Assert.Equal((3, 1, 1, 4), (read.DescriptorCount, read.RunRecordCount, read.OrphanRecordCount, read.LatestRecordCount));
        Assert.Contains(read.Diagnostics, item => item.RecordKey == "latest:bad");

        var runs = health.QueryRuns(new ExtractorCertificationRunHistoryQuery(ExtractorId: "jobs"));
        Assert.Equal(("run-1", "jobs"), (runs.Items.Single().RunId, runs.Items.Single().ExtractorId));
        var latest = health.QueryResults(new ExtractorCertificationResultHistoryQuery(RecordKind: ExtractorCertificationResultRecordKind.Latest, HealthState: "healthy"));
        Assert.Equal(2, latest.FilteredCount);
        Assert.Empty(latest.Items[0].Diagnostics);
        Assert.Single(health.QueryResults(new ExtractorCertificationResultHistoryQuery()).Items);
    }

    [Fact]
    public void Monitoring_targets_get_due_states_from_policy_and_observations()
    {
        _extractors.Load = Load(Extractor("fresh"), Extractor("stale"), Extractor("broken", ready: false));
        _extractors.Load = _extractors.Load with { Issues = [new(ExtractorDescriptorIssueSeverity.Error, "bad", "broken")] };
        _sources.Load = new("monitors.json", true, null, [Source("feed", MonitoringPolicy.Default with { MaxConsecutiveFailures = 2 }),
            Source("off", MonitoringPolicy.Default with { Enabled = false })], []);
        var now = DateTimeOffset.UtcNow;
        Observe("fresh", "extractor", "completed", now.AddHours(-1));
        Observe("stale", "extractor", "completed", now.AddDays(-2));
        Observe("feed", "source", "failed", now.AddHours(-2));
        Observe("feed", "source", "failed", now.AddHours(-1));
        var targets = Targets();

        var all = targets.ReadCurrentWorkspace(new MonitoringTargetQuery()).Items.ToDictionary(item => item.Id);

        Assert.Equal((MonitoringDueStates.Deferred, MonitoringObservationBases.Monitoring), (all["fresh"].DueState, all["fresh"].ObservationBasis));
        Assert.Equal(MonitoringDueStates.Due, all["stale"].DueState);
        Assert.Equal((MonitoringDueStates.Invalid, false), (all["broken"].DueState, all["broken"].ExecutionReady));
        Assert.Equal((MonitoringDueStates.Backoff, 2), (all["feed"].DueState, all["feed"].ConsecutiveFailureCount));
        Assert.Null(all["feed"].LastSuccessfulAt);
        Assert.Equal(MonitoringDueStates.Disabled, all["off"].DueState);
        var due = targets.ReadCurrentWorkspace(new MonitoringTargetQuery(DueOnly: true, Take: 1));
        Assert.Equal(("stale", 1, false), (due.Items.Single().Id, due.FilteredCount, due.HasMore));
    }

    [Fact]
    public void Campaign_starts_only_from_a_confirmed_plan_and_cancels_after_preview()
    {
        _extractors.Load = Load(Extractor("a"), Extractor("b"), Extractor("c", ready: false));
        var campaigns = new MonitoringCampaignService(_workspace, Targets());

        var plan = campaigns.Plan(new MonitoringCampaignPlanRequest(TargetIds: ["a", "b", "c", "missing"]));
        Assert.Equal((3, 2, 1), (plan.PlannedCount, plan.RunnableCount, plan.BlockedCount));
        Assert.Contains(plan.Diagnostics, item => item.TargetId == "missing");
        Assert.False(campaigns.Start(new MonitoringCampaignStartRequest(["a", "b", "c"], Confirm: true, ConfirmationHash: "stale")).Started);

        var start = campaigns.Start(new MonitoringCampaignStartRequest(["a", "b", "c", "missing"], Confirm: true, ConfirmationHash: plan.ConfirmationHash, IdempotencyKey: "k1"));
        Assert.True(start.Started);
        Assert.Equal((3, 2, 1), (start.Status.PlannedCount, start.Status.QueuedCount, start.Status.BlockedCount));
        Assert.True(campaigns.Start(new MonitoringCampaignStartRequest(IdempotencyKey: "k1")).Reused);

        var preview = campaigns.PreviewCancel(start.CampaignId);
        Assert.True(preview.Cancellable);
        Assert.False(campaigns.Cancel(new MonitoringCampaignCancelRequest(start.CampaignId)).CancellationRequested);
        var cancelled = campaigns.Cancel(new MonitoringCampaignCancelRequest(start.CampaignId, true, preview.PreviewHash));
        Assert.Equal((MonitoringCampaignStates.Cancelled, 2), (cancelled.Status.State, cancelled.Status.CancelledCount));
        Assert.False(campaigns.PreviewCancel(start.CampaignId).Cancellable);

        var history = new MonitoringHistoryService(_workspace);
        Assert.Equal(MonitoringCampaignStates.Cancelled, history.QueryCampaignSummaries(new MonitoringCampaignQuery()).Items.Single().State);
    }

    /// <summary>
    /// The campaign service as the runtime registration wires it, over a workspace whose extractor
    /// reads a local source that changes between two campaigns.
    /// </summary>
    [Fact]
    public async Task Started_campaign_observes_its_extractor_and_the_next_one_sees_the_source_change()
    {
        var page = """[{"title":"Engineer"}]""";
        using var source = new LocalHttpServer((_, _) => (200, page));
        await using var provider = RuntimeWorkspace(("extractors.json", """{"version": 1, "extractors": [{"id": "jobs", "certifiable": true, "implementationPath": "jobs.js"}]}"""),
            ("jobs.js", $$"""({ items: JSON.parse(g.http.makeHttpRequest({ url: "{{source.Url}}" }).body), finalUrl: "{{source.Url}}" })"""));

        var first = await RunCampaignAsync(provider, "jobs");
        Assert.Equal(("qualified", source.Url), (first.Status, first.FinalUrl));
        Assert.Equal((1, null, "[]"), (first.ItemCount, first.PreviousFingerprint, first.ChangedSignalsJson));
        page = """[{"title":"Engineer"},{"title":"Designer"}]""";
        var second = await RunCampaignAsync(provider, "jobs");
        Assert.Equal((2, first.Fingerprint), (second.ItemCount, second.PreviousFingerprint));
        Assert.NotEqual(first.Fingerprint, second.Fingerprint);
        Assert.Contains("\"itemCount\"", second.ChangedSignalsJson);
    }

    /// <summary>
    /// A source monitor's script reads its source from the tool arguments; only its signal key is a
    /// signal, and the moved fingerprint opens a finding that can be acknowledged.
    /// </summary>
    [Fact]
    public async Task Campaigns_observe_a_source_monitor_and_its_change_opens_a_finding()
    {
        var price = "10";
        using var source = new LocalHttpServer((_, _) => (200, price));
        await using var provider = RuntimeWorkspace(("monitors.json", $$"""
            {"version": 1, "targets": [{"id": "prices", "implementationPath": "prices.js", "source": {"kind": "web", "url": "{{source.Url}}"}, "signalKeys": ["price"]}]}
            """), ("prices.js", "({ price: g.http.makeHttpRequest({ url: g.tool.getArgs().input.url }).body, checkedAt: Date.now(), evidence: { read: true } })"));

        var first = await RunCampaignAsync(provider, "prices");
        Assert.Equal(("""{"price":"10"}""", """{"read":true}"""), (first.SignalsJson, first.EvidenceJson));
        price = "12";
        var second = await RunCampaignAsync(provider, "prices");
        Assert.Equal((first.Fingerprint, """["price"]"""), (second.PreviousFingerprint, second.ChangedSignalsJson));

        var history = provider.GetRequiredService<IMonitoringHistoryService>();
        var finding = history.QueryFindings(new MonitoringFindingQuery()).Items.Single();
        Assert.Equal((MonitoringFindingStates.Open, second.ObservationId, "warning"), (finding.State, finding.ObservationId, finding.Severity));
        var preview = history.PreviewFindingUpdate(new MonitoringFindingUpdateRequest(finding.FindingId, "acknowledged", "ann"));
        history.UpdateFinding(new MonitoringFindingUpdateRequest(finding.FindingId, "acknowledged", "ann", true, preview.PreviewHash));
        Assert.Equal(MonitoringFindingStates.Acknowledged, history.GetFinding(finding.FindingId).State);
    }

    /// <summary>The runtime registration's services with a new workspace holding the given files open.</summary>
    private ServiceProvider RuntimeWorkspace(params (string Path, string Text)[] files)
    {
        var services = new ServiceCollection();
        services.AddTalletixRuntimeServices(Path.Combine(_dir, "appdata"), TalletixLaunchOptions.Parse([]), TalletixHostMode.Node);
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        var provider = services.BuildServiceProvider();
        var workspace = new Talletix.Data.Workspace(Path.Combine(_dir, "ws"), new PhysicalFileSystem());
        workspace.EnsureStructure();
        foreach (var (path, text) in files) File.WriteAllText(workspace.GetAbsolutePath(path), text);
        provider.GetRequiredService<WorkspaceServiceManager>().OnWorkspaceChanged(workspace);
        return provider;
    }

    /// <summary>Plans and starts a campaign over the target, waits for it to complete and returns the target's latest observation.</summary>
    private static async Task<MonitoringObservationRecord> RunCampaignAsync(ServiceProvider provider, string targetId)
    {
        var campaigns = provider.GetRequiredService<IMonitoringCampaignService>();
        var plan = campaigns.Plan(new MonitoringCampaignPlanRequest([targetId], IncludeNotDue: true));
        var start = campaigns.Start(new MonitoringCampaignStartRequest([targetId], IncludeNotDue: true, Confirm: true, ConfirmationHash: plan.ConfirmationHash));
        for (var waited = 0; waited < 30_000 && !MonitoringCampaignStates.IsTerminal(campaigns.GetStatus(start.CampaignId).State); waited += 50) await Task.Delay(50);
        var status = campaigns.GetStatus(start.CampaignId);
        Assert.Equal((MonitoringCampaignStates.Completed, 1), (status.State, status.CompletedCount));
        var observation = provider.GetRequiredService<WorkspaceServiceManager>().Operations!.GetMonitoringLatest(targetId).Observation;
        Assert.Equal((start.CampaignId, "completed"), (observation.CampaignId, observation.State));
        return observation;
    }

    [Fact]
    public void Findings_change_state_only_with_a_matching_preview()
    {
        var now = DateTimeOffset.UtcNow;
        Observe("feed", "source", "completed", now);
        Ops.UpsertMonitoringFinding(new MonitoringFindingUpsert
        {
            FindingId = "f1", TargetId = "feed", TargetKind = "source", Kind = "signal_changed", Severity = "warning",
            State = MonitoringFindingStates.Open, Summary = "title changed", ObservationId = "feed-obs", FirstObservedAt = now, LastObservedAt = now
        });
        var history = new MonitoringHistoryService(_workspace);

        var preview = history.PreviewFindingUpdate(new MonitoringFindingUpdateRequest("f1", "Acknowledged", "ann"));
        Assert.True(preview.Changed);
        Assert.False(history.UpdateFinding(new MonitoringFindingUpdateRequest("f1", "acknowledged", "ann", true, "wrong")).Applied);
        Assert.False(history.PreviewFindingUpdate(new MonitoringFindingUpdateRequest("f1", "closed")).Changed);

        var applied = history.UpdateFinding(new MonitoringFindingUpdateRequest("f1", "acknowledged", "ann", true, preview.PreviewHash));
        Assert.True(applied.Applied);
        Assert.Equal(("acknowledged", "ann"), (applied.Finding!.State, applied.Finding.AcknowledgedBy));
        Assert.Equal("ann", history.QueryFindingSummaries(new MonitoringFindingQuery { State = "acknowledged" }).Items.Single().AcknowledgedBy);
        Assert.Equal("feed", history.GetObservation("feed-obs")!.TargetId);
    }

    private MonitoringTargetService Targets() =>
        new(_workspace, _extractors, _sources, new ExtractorCertificationHealthService(_workspace, _extractors));

    private void Observe(string targetId, string kind, string state, DateTimeOffset at) =>
        Ops.UpsertMonitoringObservation(new MonitoringObservationUpsert
        {
            ObservationId = $"{targetId}-{(state == "completed" ? "obs" : at.Ticks.ToString())}", TargetId = targetId, TargetKind = kind,
            Mode = "quick", State = state, ObservedAt = at
        });

    private static SourceMonitorRecord Source(string id, MonitoringPolicy policy) =>
        new(id, id, "monitors.json", "default", null, new("web", "https://example.test/", null, null, null), "script", $"scripts/{id}.js", null,
            "javascript", null, true, true, "api", 10_000, 4096, 16, [], policy, [], []);

    private static ExtractorDescriptorLoadResult Load(params ExtractorDescriptorRecord[] extractors) =>
        new("extractors.json", true, new(1), extractors, []);

    private sealed class Extractors : IExtractorDescriptorService
    {
        public ExtractorDescriptorLoadResult Load { get; set; } = MonitoringServicesTests.Load();
        public ExtractorDescriptorLoadResult LoadCurrentWorkspace() => Load;
        public ExtractorDescriptorLoadResult ReloadCurrentWorkspace() => Load;
    }

    private sealed class Sources : ISourceMonitorDescriptorService
    {
        public SourceMonitorLoadResult Load { get; set; } = new("monitors.json", false, null, [], []);
        public SourceMonitorLoadResult LoadCurrentWorkspace() => Load;
        public SourceMonitorLoadResult ReloadCurrentWorkspace() => Load;
    }
}
