using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Represents a lightweight campaign summary.
/// </summary>
public sealed record MonitoringCampaignSummaryRecord(
    string CampaignId,
    string State,
    string? ConfirmationHash,
    bool CancellationRequested,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Represents a page of lightweight campaign summaries with pagination metadata.
/// </summary>
/// <param name="TotalCount">Total number of campaigns (before pagination).</param>
/// <param name="Skip">Number of campaigns skipped (offset into full dataset).</param>
/// <param name="Take">Maximum number of campaigns in this page (page size).</param>
/// <param name="HasMore">Whether there are more campaigns after this page.</param>
/// <param name="Items">Campaign summaries in this page.</param>
public sealed record MonitoringCampaignSummaryPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringCampaignSummaryRecord> Items);
