/*
 * Two immutable data records: a page of campaign work items with its paging counters, and a
 * monitoring finding with JSON payload strings, observation times, an occurrence count and
 * optional acknowledgement.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// HasMore is passed in rather than derived from TotalCount, Skip and Take.
/// </summary>
public sealed record MonitoringCampaignWorkItemsPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringCampaignWorkItemRecord> Items);

/// <summary>
/// AcknowledgedAt and AcknowledgedBy are separately nullable, so nothing here forces them to be set
/// together.
/// </summary>
public sealed record MonitoringFindingRecord(
    string FindingId,
    string TargetId,
    string TargetKind,
    string Kind,
    string Severity,
    string State,
    string Summary,
    string ChangedSignalsJson,
    string EvidenceJson,
    string PolicyJson,
    string ObservationId,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    int OccurrenceCount,
    DateTimeOffset? AcknowledgedAt,
    string? AcknowledgedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
