/*
 * Immutable records that carry monitoring campaign and observation reads back to callers, as a
 * paged list or a single lookup, each tagged with the workspace name and whether the workspace and
 * operations are open.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsMonitoringCampaignPage(
    string WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringCampaignSummaryRecord> Items);

/// <summary>
/// Campaign and Status are nullable, so callers should check Found and each value before using
/// them.
/// </summary>
public sealed record RemoteOpsMonitoringCampaignDetailResult(
    string WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    bool Found,
    MonitoringCampaignSummaryRecord? Campaign,
    MonitoringCampaignStatusResult? Status);

public sealed record RemoteOpsMonitoringObservationPage(
    string WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringObservationRecord> Items);

public sealed record RemoteOpsMonitoringObservationDetailResult(
    string WorkspaceName,
    bool WorkspaceOpen,
    bool OperationsOpen,
    bool Found,
    MonitoringObservationRecord? Item);
