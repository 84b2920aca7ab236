using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// Data-owned result returned after a monitoring campaign cancellation request.
/// </summary>
public sealed record MonitoringCampaignCancelResult(
    string CampaignId,
    bool Found,
    bool CancellationRequested,
    MonitoringCampaignStatusResult Status);
