namespace Talletix.Data;

/// <summary>
/// Data-owned cancellation request for monitoring campaign cancellation flows.
/// </summary>
public sealed record MonitoringCampaignCancelRequest(
    string CampaignId,
    bool Confirm = false,
    string PreviewHash = null);
