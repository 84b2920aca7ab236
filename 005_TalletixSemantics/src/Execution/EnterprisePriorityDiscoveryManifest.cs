/*
 * Immutable records carry paged discovery-schedule data: source summaries and one extractor's
 * occurrence history, each scoped by tenant and workspace with an optional next-page cursor.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryScheduleSourcePage(int SchemaVersion,
    string TenantId,
    string WorkspaceId,
    IReadOnlyList<EnterpriseDiscoveryScheduleSourceSummary> Sources,
    EnterpriseDiscoveryScheduleSourceCursor? NextCursor);

/// <summary>
/// As a positional record, two cursors are equal when both fields match; the due time is kept as
/// Unix-seconds text beside the occurrence hash.
/// </summary>
public sealed record EnterpriseDiscoveryScheduleHistoryCursor(string DueUnixSeconds,
    string OccurrenceSha256);

public sealed record EnterpriseDiscoveryScheduleOccurrence(string RevisionId,
    string Version,
    string PolicySha256,
    string OccurrenceSha256,
    DateTimeOffset DueAt,
    string CoalescedIntervals,
    string? CampaignId,
    string WorkState,
    bool RetainedInputPending);

public sealed record EnterpriseDiscoveryScheduleHistoryPage(int SchemaVersion,
    string TenantId,
    string WorkspaceId,
    string ExtractorId,
    IReadOnlyList<EnterpriseDiscoveryScheduleOccurrence> Occurrences,
    EnterpriseDiscoveryScheduleHistoryCursor? NextCursor);
