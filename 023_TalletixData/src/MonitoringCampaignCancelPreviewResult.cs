using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// Metadata-only Data-owned evidence for whether a monitoring campaign can be cancelled safely.
/// Preview does not cancel or mutate campaign state.
/// </summary>
public sealed record MonitoringCampaignCancelPreviewResult(
    string CampaignId,
    bool Found,
    bool Cancellable,
    string CurrentState,
    string PreviewHash,
    string Message);
