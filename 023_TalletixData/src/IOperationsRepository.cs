/*
 * Declares one disposable repository behind several operational stores: generic JSON documents
 * keyed by collection and key, extractor run statistics and anomalies, certification batches with
 * per-extractor work items, and monitoring observations, latest records, campaigns, campaign work
 * items and findings. Most families share the shape of upsert, get by id, and paged query or list.
 * Callers own the instance and must dispose it when done.
 */
using System;
using System.Collections.Generic;
using LiteDB;
using Newtonsoft.Json.Linq;

namespace Talletix.Data;

public interface IOperationsRepository : IDisposable
{
    void UpsertDocument(string collection, string key, string dataJson);

    /// <summary>
    /// Unlike UpsertDocument, reports through its bool whether the document was created, so a
    /// caller can tell a first write from a key already in use.
    /// </summary>
    bool TryCreateDocument(string collection, string key, string dataJson);

    void UpsertDocuments(IReadOnlyList<OperationDocumentUpsert> inputs);

    OperationDocument GetDocument(string collection, string key);

    /// <summary>
    /// With the defaults, results sort by updatedAt in descending order, since ascending is false;
    /// skip and take page the list.
    /// </summary>
    IReadOnlyList<OperationDocument> ListDocuments(string collection, int skip, int take, string sortBy = "updatedAt", bool ascending = false);

    int CountDocuments(string collection);

    void PinOperationDocument(string collection, string key, string reason);

    /// <summary>
    /// One entry point for compaction; the apply flag chooses whether changes are made, and both
    /// modes return an OperationsRetentionResult.
    /// </summary>
    OperationsRetentionResult CompactHistory(OperationsRetentionPolicy policy, bool apply);

    void UpsertExtractorRunStat(ExtractorRunStatUpsert input);

    void UpsertExtractorRunStats(IReadOnlyList<ExtractorRunStatUpsert> inputs);

    ExtractorRunStat GetExtractorRunStat(string statId);

    IReadOnlyList<ExtractorRunStat> GetExtractorRunStats(IReadOnlyList<string> statIds);

    ExtractorRunStatsPage QueryExtractorRunStats(ExtractorRunStatsQuery query);

    ExtractorRunAnomaliesPage QueryExtractorRunAnomalies(ExtractorRunAnomalyQuery query);

    void UpsertCertificationBatch(ExtractorCertificationBatchUpsert input);

    ExtractorCertificationBatchRecord GetCertificationBatch(string runId);

    IReadOnlyList<ExtractorCertificationBatchRecord> ListResumableCertificationBatches(int take);

    void UpsertCertificationWorkItem(ExtractorCertificationWorkItemUpsert input);

    /// <summary>
    /// Certification work items are addressed by run id together with extractor id, so a lookup
    /// needs both.
    /// </summary>
    ExtractorCertificationWorkItemRecord GetCertificationWorkItem(string runId, string extractorId);

    ExtractorCertificationWorkItemsPage ListCertificationWorkItems(string runId, int skip, int take);

    void UpsertMonitoringObservation(MonitoringObservationUpsert input);

    MonitoringObservationRecord GetMonitoringObservation(string observationId);

    MonitoringObservationRecord GetLatestMonitoringObservation(string targetId);

    MonitoringObservationPage QueryMonitoringObservations(MonitoringObservationQuery query);

    MonitoringLatestRecord GetMonitoringLatest(string targetId);

    MonitoringLatestPage QueryMonitoringLatest(int skip, int take);

    void UpsertMonitoringCampaign(MonitoringCampaignUpsert input);

    /// <summary>
    /// Paired with GetMonitoringCampaignByIdempotencyKey: when this returns false, a caller can
    /// find the existing campaign through that key instead of creating a second one.
    /// </summary>
    bool TryCreateMonitoringCampaign(MonitoringCampaignUpsert input);

    MonitoringCampaignRecord GetMonitoringCampaign(string campaignId);

    MonitoringCampaignRecord GetMonitoringCampaignByIdempotencyKey(string idempotencyKey);

    MonitoringCampaignPage QueryMonitoringCampaigns(MonitoringCampaignQuery query);

    IReadOnlyList<MonitoringCampaignRecord> ListResumableMonitoringCampaigns(int take);

    void UpsertMonitoringCampaignWorkItem(MonitoringCampaignWorkItemUpsert input);

    MonitoringCampaignWorkItemRecord GetMonitoringCampaignWorkItem(string campaignId, string targetId);

    MonitoringCampaignWorkItemsPage ListMonitoringCampaignWorkItems(string campaignId, int skip, int take);

    void UpsertMonitoringFinding(MonitoringFindingUpsert input);

    MonitoringFindingRecord GetMonitoringFinding(string findingId);

    MonitoringFindingPage QueryMonitoringFindings(MonitoringFindingQuery query);
}
