/*
 * Declares monitoring campaign control: plan, start, paged status (skip 0, take 100 by default),
 * and a cancel preview keyed by campaign id ahead of the request-based cancel.
 */
namespace Talletix.Data
{
    public interface IMonitoringCampaignService
    {
        MonitoringCampaignPlanResult Plan(MonitoringCampaignPlanRequest request);
        MonitoringCampaignStartResult Start(MonitoringCampaignStartRequest request);
        MonitoringCampaignStatusResult GetStatus(string campaignId, int skip = 0, int take = 100);
        MonitoringCampaignCancelPreviewResult PreviewCancel(string campaignId);
        MonitoringCampaignCancelResult Cancel(MonitoringCampaignCancelRequest request);
    }
}
