using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Artifacts;

namespace Talletix.Services;

public sealed partial class MonitoringCampaignService : IDisposable
{
    /// <summary>The kind of the finding a moved fingerprint opens.</summary>
    private const string SourceChangedFindingKind = "source_changed";

    /// <summary>One runner per campaign, bound to the operations store it was started on.</summary>
    private readonly ConcurrentDictionary<string, (IOperationsRepository Operations, CancellationTokenSource Stop)> _runners = new(StringComparer.Ordinal);

    /// <summary>Stops following workspace changes and stops every runner; their campaigns stay resumable.</summary>
    public void Dispose()
    {
        _workspaceServices.WorkspaceServicesChanged -= ResumeCampaigns;
        foreach (var runner in _runners.Values) runner.Stop.Cancel();
    }

    /// <summary>
    /// Runners of a closed or replaced operations store stop; the resumable campaigns of the open
    /// one that have no runner get one (a work item left running by a stopped runner runs again).
    /// </summary>
    private void ResumeCampaigns()
    {
        var operations = _workspaceServices.Operations;
        foreach (var (campaignId, runner) in _runners)
            if (runner.Operations != operations && _runners.TryRemove(campaignId, out _)) runner.Stop.Cancel();
        foreach (var campaign in operations?.ListResumableMonitoringCampaigns(1000) ?? [])
            Run(operations!, campaign.CampaignId);
    }

    private void Run(IOperationsRepository operations, string campaignId)
    {
        var runner = (Operations: operations, Stop: new CancellationTokenSource());
        if (_runners.TryAdd(campaignId, runner))
            _ = Task.Run(() => RunCampaignAsync(operations, campaignId, runner.Stop.Token)).ContinueWith(_ => _runners.TryRemove(new(campaignId, runner)));
    }

    /// <summary>
    /// Observes the campaign's unfinished work items, API and browser targets each with at most the
    /// plan's concurrency, then ends the campaign. A runner that was stopped writes nothing more.
    /// </summary>
    private async Task RunCampaignAsync(IOperationsRepository operations, string campaignId, CancellationToken token)
    {
        try
        {
            lock (_sync)
                if (operations.GetMonitoringCampaign(campaignId) is { State: MonitoringCampaignStates.Queued } queued)
                    WriteCampaign(operations, queued, MonitoringCampaignStates.Running, null);
            using var plan = JsonDocument.Parse(operations.GetMonitoringCampaign(campaignId).PlanJson);
            await Task.WhenAll(ReadWorkItems(operations, campaignId).Where(item => !MonitoringCampaignWorkItemStates.IsTerminal(item.State))
                .GroupBy(item => item.ExecutionFamily)
                .Select(family => Parallel.ForEachAsync(family, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, plan.RootElement.GetProperty(family.Key == ExtractorCertificationExecutionFamilies.Browser
                        ? "maxBrowserConcurrency" : "maxApiConcurrency").GetInt32())
                }, async (item, _) => await ObserveAsync(operations, item, token))));
            Finish(operations, campaignId, null, token);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            Finish(operations, campaignId, MonitoringCampaignStates.Failed, token);
        }
    }

    /// <summary>
    /// After a cancel the unfinished work items are cancelled and so is the campaign, after a runner
    /// failure they fail with it; otherwise it is completed when no observed item failed,
    /// completed_with_failures when some did and failed when all did. A campaign that already ended
    /// (cancelled while nothing ran) is left alone.
    /// </summary>
    private void Finish(IOperationsRepository operations, string campaignId, string? failed, CancellationToken token)
    {
        lock (_sync)
        {
            var campaign = operations.GetMonitoringCampaign(campaignId);
            if (token.IsCancellationRequested || campaign is null || MonitoringCampaignStates.IsTerminal(campaign.State)) return;
            var now = DateTimeOffset.UtcNow;
            var items = ReadWorkItems(operations, campaignId);
            var unfinished = campaign.CancellationRequested ? MonitoringCampaignWorkItemStates.Cancelled : MonitoringCampaignWorkItemStates.Failed;
            foreach (var item in items.Where(item => !MonitoringCampaignWorkItemStates.IsTerminal(item.State)))
                WriteWorkItem(operations, item with
                {
                    State = unfinished, StatusJson = JsonSerializer.Serialize(new { state = unfinished }, JsonOptions), FinishedAt = now
                });
            var observed = items.Where(item => item.State is MonitoringCampaignWorkItemStates.Completed or MonitoringCampaignWorkItemStates.Failed).ToArray();
            var completed = observed.Count(item => item.State == MonitoringCampaignWorkItemStates.Completed);
            WriteCampaign(operations, campaign, campaign.CancellationRequested ? MonitoringCampaignStates.Cancelled
                : failed ?? (completed == observed.Length ? MonitoringCampaignStates.Completed
                    : completed > 0 ? MonitoringCampaignStates.CompletedWithFailures : MonitoringCampaignStates.Failed), now);
        }
    }

    /// <summary>
    /// Claims one work item and observes its target: an extractor runs as a one-extractor
    /// certification run and its judged result is the observation, a source monitor runs its own
    /// implementation and its result's fields are the signals. The observation is fingerprinted over
    /// its signals; a fingerprint that moved from the target's previous one opens a finding, or adds
    /// an occurrence to the target's finding still open. The item is blocked when the certification
    /// plan finds the extractor not runnable.
    /// </summary>
    private async Task ObserveAsync(IOperationsRepository operations, MonitoringCampaignWorkItemRecord item, CancellationToken token)
    {
        var startedAt = DateTimeOffset.UtcNow;
        lock (_sync)
        {
            // Cancel may have taken the item or the whole campaign since the runner listed it.
            if (token.IsCancellationRequested || operations.GetMonitoringCampaign(item.CampaignId).CancellationRequested
                || operations.GetMonitoringCampaignWorkItem(item.CampaignId, item.TargetId) is not { } current
                || MonitoringCampaignWorkItemStates.IsTerminal(current.State)) return;
            item = current with
            {
                State = MonitoringCampaignWorkItemStates.Running, Attempt = current.Attempt + 1, StartedAt = startedAt, FinishedAt = null,
                StatusJson = JsonSerializer.Serialize(new { state = MonitoringCampaignWorkItemStates.Running }, JsonOptions)
            };
            WriteWorkItem(operations, item);
        }

        var mode = JsonSerializer.Deserialize<MonitoringCampaignPlanItem>(item.PlanItemJson, JsonOptions)!.Mode;
        Observed? observed;
        try
        {
            observed = item.TargetKind == MonitoringTargetKinds.Extractor
                ? await CertifyAsync(operations, item, mode, token)
                : await RunSourceMonitorAsync(item, mode, token);
            if (observed is null) return;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            observed = new(false, null, "{}", ErrorClass: ex.GetType().Name, ErrorMessage: ex.Message);
        }

        var finishedAt = DateTimeOffset.UtcNow;
        var target = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(Id: item.TargetId, TargetKind: item.TargetKind)).Items.FirstOrDefault();
        var previous = operations.GetMonitoringLatest(item.TargetId)?.Observation;
        var state = observed.Completed ? MonitoringCampaignWorkItemStates.Completed : MonitoringCampaignWorkItemStates.Failed;
        var fingerprint = observed.SignalsJson is null ? null : MonitoringHistoryService.Hash(observed.SignalsJson);
        var moved = fingerprint is not null && previous?.Fingerprint is { } before && before != fingerprint;
        // The changed signals are those whose value differs from the previous observation's.
        string[] changed = [];
        if (moved)
        {
            using var current = JsonDocument.Parse(observed.SignalsJson!);
            using var last = JsonDocument.Parse(previous!.SignalsJson);
            changed = current.RootElement.EnumerateObject()
                .Where(signal => !last.RootElement.TryGetProperty(signal.Name, out var value) || value.GetRawText() != signal.Value.GetRawText())
                .Select(signal => signal.Name).ToArray();
        }

        var observation = new MonitoringObservationUpsert
        {
            ObservationId = $"{item.CampaignId}:{item.TargetId}",
            CampaignId = item.CampaignId,
            TargetId = item.TargetId,
            TargetKind = item.TargetKind,
            Mode = mode,
            State = state,
            Status = observed.Status,
            HealthState = observed.HealthState,
            Fingerprint = fingerprint,
            PreviousFingerprint = previous?.Fingerprint,
            SourceUrl = target?.SourceUrl,
            FinalUrl = observed.FinalUrl,
            ItemCount = observed.ItemCount,
            TraversalComplete = observed.TraversalComplete,
            SignalsJson = observed.SignalsJson ?? "{}",
            ChangedSignalsJson = JsonSerializer.Serialize(changed, JsonOptions),
            EvidenceJson = observed.EvidenceJson,
            PolicyJson = target is null ? "{}" : JsonSerializer.Serialize(target.Policy, JsonOptions),
            ErrorClass = observed.ErrorClass,
            ErrorMessage = observed.ErrorMessage,
            StartedAt = startedAt,
            FinishedAt = finishedAt,
            ObservedAt = finishedAt,
            DurationMs = Math.Max(0L, (long)(finishedAt - startedAt).TotalMilliseconds)
        };
        operations.UpsertMonitoringObservation(observation);
        if (moved)
        {
            var open = operations.QueryMonitoringFindings(new MonitoringFindingQuery
            {
                TargetId = item.TargetId, TargetKind = item.TargetKind, Kind = SourceChangedFindingKind, State = MonitoringFindingStates.Open, Take = 1
            }).Items.FirstOrDefault();
            operations.UpsertMonitoringFinding(new MonitoringFindingUpsert
            {
                FindingId = open?.FindingId ?? $"finding:{observation.ObservationId}", TargetId = item.TargetId, TargetKind = item.TargetKind,
                Kind = SourceChangedFindingKind, Severity = nameof(MonitoringTargetDiagnosticSeverity.Warning).ToLowerInvariant(), State = MonitoringFindingStates.Open,
                Summary = $"{target?.Label ?? item.TargetId} changed: {string.Join(", ", changed)}.", ChangedSignalsJson = observation.ChangedSignalsJson,
                EvidenceJson = observation.EvidenceJson, PolicyJson = observation.PolicyJson, ObservationId = observation.ObservationId,
                FirstObservedAt = open?.FirstObservedAt ?? finishedAt, LastObservedAt = finishedAt, OccurrenceCount = (open?.OccurrenceCount ?? 0) + 1
            });
        }
        // Read again, as the certification run's id was written to the item since it was claimed.
        lock (_sync) WriteWorkItem(operations, operations.GetMonitoringCampaignWorkItem(item.CampaignId, item.TargetId) with
        {
            State = state, ObservationId = observation.ObservationId, FinishedAt = finishedAt,
            StatusJson = JsonSerializer.Serialize(new { state, status = observed.Status, healthState = observed.HealthState, changedSignals = changed }, JsonOptions)
        });
    }

    /// <summary>
    /// What an observation saw: its signals (null when nothing was observed), evidence and outcome.
    /// </summary>
    private sealed record Observed(bool Completed, string? SignalsJson, string EvidenceJson, string? Status = null, string? HealthState = null,
        int? ItemCount = null, string? FinalUrl = null, bool? TraversalComplete = null, string? ErrorClass = null, string? ErrorMessage = null);

    /// <summary>
    /// Runs the extractor as a one-extractor certification run; its status, health, item count,
    /// final URL and items are the signals. Null when the plan finds it not runnable (the item is
    /// then blocked).
    /// </summary>
    private async Task<Observed?> CertifyAsync(IOperationsRepository operations, MonitoringCampaignWorkItemRecord item, string mode, CancellationToken token)
    {
        var plan = _certification!.Plan(new([item.TargetId], mode, MaxExtractors: 1, MaxApiConcurrency: 1, MaxBrowserConcurrency: 1));
        if (plan is not { RunnableCount: 1 })
        {
            var reasons = plan.Diagnostics.Concat(plan.Items.SelectMany(planned => planned.Diagnostics)).Select(diagnostic => diagnostic.Message).ToArray();
            lock (_sync) WriteWorkItem(operations, item with
            {
                State = MonitoringCampaignWorkItemStates.Blocked, FinishedAt = DateTimeOffset.UtcNow,
                StatusJson = JsonSerializer.Serialize(new { state = MonitoringCampaignWorkItemStates.Blocked, reasons }, JsonOptions)
            });
            return null;
        }
        var run = _certification.Start(new([item.TargetId], mode, Confirm: true, MaxExtractors: 1, MaxApiConcurrency: 1, MaxBrowserConcurrency: 1, PlanHash: plan.PlanHash));
        lock (_sync) WriteWorkItem(operations, item with { CertificationRunId = run.RunId });
        while (_certification.GetStatus(run.RunId, 0, 1).State is not ("completed" or "failed" or "cancelled"))
            await Task.Delay(50, token);
        if (_certification.GetExecutionResult(run.RunId, item.TargetId) is not { } result)
            return new(false, null, "{}", ErrorClass: "result_missing", ErrorMessage: "The certification run returned no result.");

        var evidence = result.EvidenceSummary;
        var finalUrl = evidence is { ValueKind: JsonValueKind.Object } summary && summary.TryGetProperty("finalUrl", out var url) && url.ValueKind == JsonValueKind.String
            ? url.GetString() : null;
        var signalsJson = JsonSerializer.Serialize(new
        {
            status = result.Status, healthState = result.HealthState, itemCount = result.ItemCount, finalUrl,
            items = MonitoringHistoryService.Hash(JsonSerializer.Serialize(result.Items, JsonOptions))
        }, JsonOptions);
        return new(result.State == "completed", signalsJson, evidence?.GetRawText() ?? "{}", result.Status, result.HealthState, result.ItemCount, finalUrl,
            EnterpriseExtractorCertificationEvidenceProjector.Project(evidence).TraversalComplete, result.ErrorClass, result.ErrorMessage);
    }

    /// <summary>
    /// Runs a source monitor's implementation as a tool-call script task the way the certification
    /// runs an extractor's (a browser-family target in its own tab, closed afterwards), with the
    /// target's id, mode, limits and source as the tool arguments. The fields of the result object
    /// named in signalKeys (all but evidence when none are named), at most maxSignals, are the
    /// signals; its evidence is kept up to maxEvidenceBytes.
    /// </summary>
    private async Task<Observed> RunSourceMonitorAsync(MonitoringCampaignWorkItemRecord item, string mode, CancellationToken token)
    {
        var source = _sources!.LoadCurrentWorkspace().Targets.FirstOrDefault(target => string.Equals(target.Id, item.TargetId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Source monitor '{item.TargetId}' is not in {SourceMonitorManifestRepository.ManifestFileName}.");
        string? tabId = null;
        try
        {
            if (source.ExecutionFamily == ExtractorCertificationExecutionFamilies.Browser)
            {
                tabId = (await (_tabManager ?? throw new InvalidOperationException("Browser monitoring requires browser automation."))
                    .CreateTabAsync($"Monitoring: {source.Label}", TabOrigin.Script)).Id;
                _tabManager.SetActiveTab(tabId);
            }
            var processed = new ScriptPreprocessor(_fileSystem).Process(new ScriptFile(source.ResolvedImplementationPath!, fileSystem: _fileSystem), _workspaceServices.CurrentWorkspace);
            var context = _contextFactory!.Create();
            context.ToolArgsJson = JsonSerializer.Serialize(new
            {
                origin = "monitoringCampaign", mode, runId = item.CampaignId, targetId = source.Id, tabId = tabId ?? string.Empty, executionFamily = source.ExecutionFamily,
                limits = new { source.TimeoutMs, source.MaxEvidenceBytes, source.MaxSignals }, input = new { source.Source.Kind, source.Source.Url }
            }, JsonOptions);
            var taskId = _taskManager!.StartAsync($"Monitoring: {source.Label}",
                ExtractorCertificationService.CreateCertificationSource(processed.CombinedSource, source.ImplementationExport, source.Language), context,
                source.TimeoutMs, ScriptTaskOrigin.ToolCall, processed.RequiresContext, null, source.ResolvedImplementationPath, "workspace.monitoring.campaign.start");
            // A task still running 5 s past its own timeout is stopped and judged a timeout; a
            // stopped runner's task is stopped and nothing is written.
            var task = await ExtractorCertificationService.WaitForTaskCompletionAsync(_taskManager, taskId, source.TimeoutMs, token);
            token.ThrowIfCancellationRequested();
            if (task is not { IsFinished: true } || task.Error?.Contains("timed out", StringComparison.OrdinalIgnoreCase) == true)
                return new(false, null, "{}", ErrorClass: "timeout", ErrorMessage: task?.Error ?? $"Source monitor did not finish within {source.TimeoutMs} ms.");
            if (task.Status != ScriptTaskStatus.Completed)
                return new(false, null, "{}", ErrorClass: "script_error", ErrorMessage: task.Error ?? "Source monitor script failed.");
            if (ExtractorCertificationService.ReadTaskResult(task) is not { ValueKind: JsonValueKind.Object } result)
                return new(false, null, "{}", ErrorClass: "result_missing", ErrorMessage: "Source monitor returned no result object.");

            var signals = result.EnumerateObject()
                .Where(field => source.SignalKeys.Count == 0 ? field.Name != "evidence" : source.SignalKeys.Contains(field.Name, StringComparer.Ordinal))
                .Take(source.MaxSignals).ToDictionary(field => field.Name, field => field.Value);
            var evidence = result.TryGetProperty("evidence", out var observed) ? observed.GetRawText() : "{}";
            var evidenceBytes = Encoding.UTF8.GetByteCount(evidence);
            return new(true, JsonSerializer.Serialize(signals, JsonOptions),
                evidenceBytes <= source.MaxEvidenceBytes ? evidence : JsonSerializer.Serialize(new { truncated = true, originalBytes = evidenceBytes }, JsonOptions));
        }
        finally
        {
            if (tabId is not null && _tabManager?.GetTab(tabId) is not null) _tabManager.CloseTab(tabId);
        }
    }

    private static void WriteCampaign(IOperationsRepository operations, MonitoringCampaignRecord campaign, string state, DateTimeOffset? finishedAt) =>
        operations.UpsertMonitoringCampaign(new MonitoringCampaignUpsert
        {
            CampaignId = campaign.CampaignId, State = state, PlanJson = campaign.PlanJson, ConfirmationHash = campaign.ConfirmationHash,
            IdempotencyKey = campaign.IdempotencyKey, CancellationRequested = campaign.CancellationRequested, StartedAt = campaign.StartedAt, FinishedAt = finishedAt
        });

    private static void WriteWorkItem(IOperationsRepository operations, MonitoringCampaignWorkItemRecord item) =>
        operations.UpsertMonitoringCampaignWorkItem(new MonitoringCampaignWorkItemUpsert
        {
            CampaignId = item.CampaignId, TargetId = item.TargetId, TargetKind = item.TargetKind, Ordinal = item.Ordinal,
            ExecutionFamily = item.ExecutionFamily, State = item.State, Attempt = item.Attempt, PlanItemJson = item.PlanItemJson, StatusJson = item.StatusJson,
            ObservationId = item.ObservationId, CertificationRunId = item.CertificationRunId, TaskId = item.TaskId, TabId = item.TabId,
            StartedAt = item.StartedAt, FinishedAt = item.FinishedAt
        });
}
