/*
 * Passes campaign, observation and finding queries straight to the workspace's operations store,
 * and builds summary pages by mapping each item of the returned page to a smaller record. A
 * finding state change takes two calls. PreviewFindingUpdate checks the requested state and
 * returns a SHA-256 hash over the finding id, current state, requested state, actor and last
 * update time. UpdateFinding recomputes that preview and writes only when the caller passes
 * confirm with a matching hash. The service holds no state of its own beyond the workspace
 * services it reads the store from.
 */
using System.Security.Cryptography;
using System.Text;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Reads monitoring campaigns, observations and findings from the current workspace's operations
/// store, and moves findings between open, acknowledged and dismissed after a matching preview.
/// Without an open store, pages are empty and single reads return null.
/// </summary>
public sealed class MonitoringHistoryService : IMonitoringHistoryService
{
    /// <summary>
    /// Operations is read through this on every call, so opening or closing a store is seen by the
    /// next call.
    /// </summary>
    private readonly IMcpWorkspaceServices _workspaceServices;

    public MonitoringHistoryService(IMcpWorkspaceServices workspaceServices)
    {
        _workspaceServices = workspaceServices;
    }

    /// <summary>
    /// With no store the empty page echoes the query's Skip and Take, with TotalCount 0 and HasMore
    /// false.
    /// </summary>
    public MonitoringCampaignPage QueryCampaigns(MonitoringCampaignQuery query) =>
        _workspaceServices.Operations?.QueryMonitoringCampaigns(query) ?? new(0, query.Skip, query.Take, false, []);

    /// <summary>
    /// The null-forgiving operator only silences the compiler; the result is null when no store is
    /// open or the campaign is unknown, so callers must check it.
    /// </summary>
    public MonitoringCampaignRecord GetCampaign(string campaignId) =>
        _workspaceServices.Operations?.GetMonitoringCampaign(campaignId)!;

    public MonitoringCampaignSummaryPage QueryCampaignSummaries(MonitoringCampaignQuery query)
    {
        var page = QueryCampaigns(query);
        // Total count, paging and HasMore pass through unchanged; only the items are narrowed to
        // summaries.
        return new(page.TotalCount, page.Skip, page.Take, page.HasMore, page.Items.Select(ToSummary).ToArray());
    }

    /// <summary>
    /// Null when GetCampaign finds nothing, including when no store is open.
    /// </summary>
    public MonitoringCampaignSummaryRecord GetCampaignSummary(string campaignId) =>
        GetCampaign(campaignId) is { } campaign ? ToSummary(campaign) : null!;

    public MonitoringObservationPage QueryObservations(MonitoringObservationQuery query) =>
        _workspaceServices.Operations?.QueryMonitoringObservations(query) ?? new(0, query.Skip, query.Take, false, []);

    public MonitoringObservationRecord GetObservation(string observationId) =>
        _workspaceServices.Operations?.GetMonitoringObservation(observationId)!;

    public MonitoringFindingPage QueryFindings(MonitoringFindingQuery query) =>
        _workspaceServices.Operations?.QueryMonitoringFindings(query) ?? new(0, query.Skip, query.Take, false, []);

    public MonitoringFindingRecord GetFinding(string findingId) =>
        _workspaceServices.Operations?.GetMonitoringFinding(findingId)!;

    public MonitoringFindingSummaryPage QueryFindingSummaries(MonitoringFindingQuery query)
    {
        var page = QueryFindings(query);
        // AcknowledgedBy is passed through as stored, so it stays null for findings never
        // acknowledged or reopened.
        return new(page.TotalCount, page.Skip, page.Take, page.HasMore, page.Items.Select(finding => new MonitoringFindingSummaryRecord(
            finding.FindingId, finding.TargetId, finding.TargetKind, finding.Kind, finding.Severity, finding.State, finding.Summary,
            finding.ObservationId, finding.FirstObservedAt, finding.LastObservedAt, finding.OccurrenceCount, finding.AcknowledgedAt,
            finding.AcknowledgedBy!, finding.UpdatedAt)).ToArray());
    }

    /// <summary>
    /// The preview hash covers the finding's current state and last update, so a finding that
    /// changed after the preview needs a new one.
    /// </summary>
    public MonitoringFindingUpdatePreviewResult PreviewFindingUpdate(MonitoringFindingUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank actor becomes "operator". The actor is part of the hash, so preview and update
        // must name the same actor.
        var actor = string.IsNullOrWhiteSpace(request.Actor) ? "operator" : request.Actor.Trim();
        // Trimming and lowercasing let " Dismissed " match dismissed; a null state becomes empty
        // and fails the state check below.
        var requested = request.State?.Trim().ToLowerInvariant() ?? string.Empty;
        // A blank id skips the lookup and is reported as not found.
        var finding = string.IsNullOrWhiteSpace(request.FindingId) ? null : GetFinding(request.FindingId);
        if (finding is null)
            return new(request.FindingId, false, false, string.Empty, requested, actor, string.Empty, "Monitoring finding was not found.");
        // Here the finding is found but the hash stays empty, which UpdateFinding reads as nothing
        // to apply.
        if (requested is not (MonitoringFindingStates.Open or MonitoringFindingStates.Acknowledged or MonitoringFindingStates.Dismissed))
            return new(finding.FindingId, true, false, finding.State, requested, actor, string.Empty,
                $"State '{request.State}' is not one of open, acknowledged or dismissed.");
        // Asking for the state the finding already has is valid, but the preview reports no
        // change.
        var changed = !string.Equals(finding.State, requested, StringComparison.Ordinal);
        // The "o" round-trip format keeps full timestamp precision, so any later update of the
        // finding changes UpdatedAt and with it the hash.
        var hash = Hash($"{finding.FindingId}\n{finding.State}\n{requested}\n{actor}\n{finding.UpdatedAt:o}");
        return new(finding.FindingId, true, changed, finding.State, requested, actor, hash,
            changed ? $"Finding would move from {finding.State} to {requested}." : $"Finding is already {requested}.");
    }

    public MonitoringFindingUpdateResult UpdateFinding(MonitoringFindingUpdateRequest request)
    {
        // The preview is recomputed rather than taken from the caller, so the hash compared below
        // reflects the finding as stored now.
        var preview = PreviewFindingUpdate(request);
        // The finding is read a second time; a deletion between the two reads also ends as not
        // applied.
        var finding = preview.Found ? GetFinding(preview.FindingId) : null;
        // A refusal reports the current state as both old and new state and carries the finding as
        // read, which may be null.
        MonitoringFindingUpdateResult NotApplied(string message) =>
            new(preview.FindingId, preview.Found, false, preview.CurrentState, preview.CurrentState, preview.Actor, message, finding);

        // Covers both not found and an invalid state, since each leaves the preview hash empty.
        if (finding is null || preview.PreviewHash.Length == 0) return NotApplied(preview.Message);
        if (!request.Confirm) return NotApplied("Confirmation is required; preview the update and pass its previewHash with confirm.");
        // Ordinal comparison, so the hash must be passed back in the lowercase hex form the
        // preview returned.
        if (!string.Equals(request.PreviewHash, preview.PreviewHash, StringComparison.Ordinal))
            return NotApplied("The previewHash does not match the finding's current state; preview the update again.");
        // A confirmed request with a matching hash still writes nothing when the finding already
        // has the requested state.
        if (!preview.Changed) return NotApplied(preview.Message);

        // Acknowledging or dismissing records who did it and when; reopening clears both.
        var reopened = preview.RequestedState == MonitoringFindingStates.Open;
        // Every other field is copied from the stored finding, so the upsert changes only the
        // state and the acknowledgement.
        _workspaceServices.Operations!.UpsertMonitoringFinding(new MonitoringFindingUpsert
        {
            FindingId = finding.FindingId,
            TargetId = finding.TargetId,
            TargetKind = finding.TargetKind,
            Kind = finding.Kind,
            Severity = finding.Severity,
            State = preview.RequestedState,
            Summary = finding.Summary,
            ChangedSignalsJson = finding.ChangedSignalsJson,
            EvidenceJson = finding.EvidenceJson,
            PolicyJson = finding.PolicyJson,
            ObservationId = finding.ObservationId,
            FirstObservedAt = finding.FirstObservedAt,
            LastObservedAt = finding.LastObservedAt,
            OccurrenceCount = finding.OccurrenceCount,
            AcknowledgedAt = reopened ? null : DateTimeOffset.UtcNow,
            AcknowledgedBy = reopened ? null : preview.Actor
        });
        // The finding is read back after the write so the result carries the stored record; the
        // old state comes from the earlier read.
        return new(finding.FindingId, true, true, finding.State, preview.RequestedState, preview.Actor, preview.Message, GetFinding(finding.FindingId));
    }

    private static MonitoringCampaignSummaryRecord ToSummary(MonitoringCampaignRecord campaign) =>
        new(campaign.CampaignId, campaign.State, campaign.ConfirmationHash, campaign.CancellationRequested,
            campaign.StartedAt, campaign.FinishedAt, campaign.CreatedAt, campaign.UpdatedAt);

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    internal static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
