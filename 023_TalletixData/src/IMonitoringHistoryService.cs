/*
 * Declares read access to monitoring campaigns, observations and findings, each as a query page
 * and a single-record get, plus summary pages. Findings alone can change: PreviewFindingUpdate and
 * UpdateFinding take the same request type, so one request can be previewed and then applied
 * unchanged.
 */
namespace Talletix.Data
{
    public interface IMonitoringHistoryService
    {
        MonitoringCampaignPage QueryCampaigns(MonitoringCampaignQuery query);
        MonitoringCampaignRecord GetCampaign(string campaignId);
        MonitoringCampaignSummaryPage QueryCampaignSummaries(MonitoringCampaignQuery query);
        MonitoringCampaignSummaryRecord GetCampaignSummary(string campaignId);
        MonitoringObservationPage QueryObservations(MonitoringObservationQuery query);
        MonitoringObservationRecord GetObservation(string observationId);
        MonitoringFindingPage QueryFindings(MonitoringFindingQuery query);
        MonitoringFindingRecord GetFinding(string findingId);
        MonitoringFindingSummaryPage QueryFindingSummaries(MonitoringFindingQuery query);
        MonitoringFindingUpdatePreviewResult PreviewFindingUpdate(MonitoringFindingUpdateRequest request);
        MonitoringFindingUpdateResult UpdateFinding(MonitoringFindingUpdateRequest request);
    }
}
