using System.Collections.Concurrent;
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Artifacts;

namespace Talletix.Services;

public sealed partial class MonitoringCampaignService : IDisposable
{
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
    /// Claims one work item and observes its target: the extractor runs as a one-extractor
    /// certification run, and its judged result is the target's observation, fingerprinted over
    /// its signals. The item is blocked when that run cannot take the target (a source monitor,
    /// or an extractor the certification plan finds not runnable).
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
        ExtractorCertificationExecutionResult? result = null;
        Exception? error = null;
        try
        {
            var plan = item.TargetKind == MonitoringTargetKinds.Extractor
                ? _certification!.Plan(new([item.TargetId], mode, MaxExtractors: 1, MaxApiConcurrency: 1, MaxBrowserConcurrency: 1))
                : null;
            if (plan is not { RunnableCount: 1 })
            {
                var reasons = plan is null ? ["Source monitors are not run by the extractor certification runner."]
                    : plan.Diagnostics.Concat(plan.Items.SelectMany(planned => planned.Diagnostics)).Select(diagnostic => diagnostic.Message).ToArray();
                lock (_sync) WriteWorkItem(operations, item with
                {
                    State = MonitoringCampaignWorkItemStates.Blocked, FinishedAt = DateTimeOffset.UtcNow,
                    StatusJson = JsonSerializer.Serialize(new { state = MonitoringCampaignWorkItemStates.Blocked, reasons }, JsonOptions)
                });
                return;
            }
            var run = _certification!.Start(new([item.TargetId], mode, Confirm: true, MaxExtractors: 1, MaxApiConcurrency: 1, MaxBrowserConcurrency: 1, PlanHash: plan.PlanHash));
            item = item with { CertificationRunId = run.RunId };
            lock (_sync) WriteWorkItem(operations, item);
            while (_certification.GetStatus(run.RunId, 0, 1).State is not ("completed" or "failed" or "cancelled"))
                await Task.Delay(50, token);
            result = _certification.GetExecutionResult(run.RunId, item.TargetId);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            error = ex;
        }

        var finishedAt = DateTimeOffset.UtcNow;
        var target = _targets.ReadCurrentWorkspace(new MonitoringTargetQuery(Id: item.TargetId, TargetKind: item.TargetKind)).Items.FirstOrDefault();
        var previous = operations.GetMonitoringLatest(item.TargetId)?.Observation;
        var state = result?.State == "completed" ? MonitoringCampaignWorkItemStates.Completed : MonitoringCampaignWorkItemStates.Failed;
        var evidence = result?.EvidenceSummary;
        var finalUrl = evidence is { ValueKind: JsonValueKind.Object } summary && summary.TryGetProperty("finalUrl", out var url) && url.ValueKind == JsonValueKind.String
            ? url.GetString() : null;
        var signalsJson = result is null ? "{}" : JsonSerializer.Serialize(new
        {
            status = result.Status, healthState = result.HealthState, itemCount = result.ItemCount, finalUrl,
            items = MonitoringHistoryService.Hash(JsonSerializer.Serialize(result.Items, JsonOptions))
        }, JsonOptions);
        var fingerprint = result is null ? null : MonitoringHistoryService.Hash(signalsJson);
        // The changed signals are those whose value differs from the previous observation's.
        string[] changed = [];
        if (fingerprint is not null && previous?.Fingerprint is { } before && before != fingerprint)
        {
            using var current = JsonDocument.Parse(signalsJson);
            using var last = JsonDocument.Parse(previous.SignalsJson);
            changed = current.RootElement.EnumerateObject()
                .Where(signal => !last.RootElement.TryGetProperty(signal.Name, out var value) || value.GetRawText() != signal.Value.GetRawText())
                .Select(signal => signal.Name).ToArray();
        }

        var observationId = $"{item.CampaignId}:{item.TargetId}";
        operations.UpsertMonitoringObservation(new MonitoringObservationUpsert
        {
            ObservationId = observationId,
            CampaignId = item.CampaignId,
            TargetId = item.TargetId,
            TargetKind = item.TargetKind,
            Mode = mode,
            State = state,
            Status = result?.Status,
            HealthState = result?.HealthState,
            Fingerprint = fingerprint,
            PreviousFingerprint = previous?.Fingerprint,
            SourceUrl = target?.SourceUrl,
            FinalUrl = finalUrl,
            ItemCount = result?.ItemCount,
            TraversalComplete = EnterpriseExtractorCertificationEvidenceProjector.Project(evidence).TraversalComplete,
            SignalsJson = signalsJson,
            ChangedSignalsJson = JsonSerializer.Serialize(changed, JsonOptions),
            EvidenceJson = evidence?.GetRawText() ?? "{}",
            PolicyJson = target is null ? "{}" : JsonSerializer.Serialize(target.Policy, JsonOptions),
            ErrorClass = error?.GetType().Name ?? result?.ErrorClass ?? (result is null ? "result_missing" : null),
            ErrorMessage = error?.Message ?? result?.ErrorMessage ?? (result is null ? "The certification run returned no result." : null),
            StartedAt = startedAt,
            FinishedAt = finishedAt,
            ObservedAt = finishedAt,
            DurationMs = Math.Max(0L, (long)(finishedAt - startedAt).TotalMilliseconds)
        });
        lock (_sync) WriteWorkItem(operations, item with
        {
            State = state, ObservationId = observationId, FinishedAt = finishedAt,
            StatusJson = JsonSerializer.Serialize(new { state, status = result?.Status, healthState = result?.HealthState, changedSignals = changed }, JsonOptions)
        });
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
