/*
 * Immutable positional records for monitoring findings: a per-finding summary, a page of those
 * summaries, a request to change a finding's state, and the preview outcome of such a change.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record MonitoringFindingSummaryRecord(
    string FindingId,
    string TargetId,
    string TargetKind,
    string Kind,
    string Severity,
    string State,
    string Summary,
    string ObservationId,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    int OccurrenceCount,
    DateTimeOffset? AcknowledgedAt,
    string AcknowledgedBy,
    DateTimeOffset UpdatedAt);

public sealed record MonitoringFindingSummaryPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringFindingSummaryRecord> Items);

/// <summary>
/// Only FindingId and State are required; Actor and PreviewHash default to null and Confirm to
/// false.
/// </summary>
public sealed record MonitoringFindingUpdateRequest(
    string FindingId,
    string State,
    string? Actor = null,
    bool Confirm = false,
    string? PreviewHash = null);

/// <summary>
/// Found and Changed are independent flags.
/// </summary>
public sealed record MonitoringFindingUpdatePreviewResult(
    string FindingId,
    bool Found,
    bool Changed,
    string CurrentState,
    string RequestedState,
    string Actor,
    string PreviewHash,
    string Message);
