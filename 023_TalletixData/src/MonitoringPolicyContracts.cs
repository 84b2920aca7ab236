namespace Talletix.Data;

/// <summary>
/// Where a monitoring policy value came from: kind (built-in, descriptor, manifest), its id and the
/// file it was read from, if any.
/// </summary>
public sealed record MonitoringPolicySource(string Kind, string Id, string? Path);

/// <summary>
/// How a target is watched: whether at all, in which mode, how often (a target is due once
/// IntervalMinutes have passed since its last observation) and after how many consecutive failures
/// it needs attention.
/// </summary>
public sealed record MonitoringPolicy(
    bool Enabled,
    string Mode,
    int IntervalMinutes,
    int MaxConsecutiveFailures,
    IReadOnlyList<MonitoringPolicySource> Sources,
    IReadOnlyList<string> FallbackReasons)
{
    public static MonitoringPolicy Default { get; } = new(true, "quick", 24 * 60, 3, [new("built-in", "default", null)], []);
}

/// <summary>
/// The <c>source-monitors.json</c> document as read: its version and raw target entries.
/// </summary>
public sealed record SourceMonitorManifest(int Version, IReadOnlyList<System.Text.Json.JsonElement> Targets);

public sealed record MonitoringCampaignPlanRequest(
    IReadOnlyList<string>? TargetIds = null,
    bool DueOnly = true,
    bool IncludeNotDue = false,
    int MaxTargets = 25,
    int MaxApiConcurrency = 4,
    int MaxBrowserConcurrency = 1,
    int Skip = 0,
    int Take = 100);

/// <summary>
/// One target a campaign would observe, with why it is (or is not) runnable.
/// </summary>
public sealed record MonitoringCampaignPlanItem(
    int Ordinal,
    string TargetId,
    string TargetKind,
    string Label,
    string ExecutionFamily,
    string Mode,
    string DueState,
    string DueReason,
    bool Runnable,
    IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics);

/// <summary>
/// A campaign and its work items page; the counts cover every work item, not only the page.
/// </summary>
public sealed record MonitoringCampaignStatusResult(
    string CampaignId,
    bool Found,
    string State,
    bool CancellationRequested,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    int PlannedCount,
    int QueuedCount,
    int RunningCount,
    int CompletedCount,
    int FailedCount,
    int CancelledCount,
    int BlockedCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringCampaignWorkItemRecord> Items);

public sealed record MonitoringFindingUpdateResult(
    string FindingId,
    bool Found,
    bool Applied,
    string PreviousState,
    string State,
    string Actor,
    string Message,
    MonitoringFindingRecord? Finding);
