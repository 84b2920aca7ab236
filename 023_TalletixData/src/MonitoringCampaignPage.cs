using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Represents a page of monitoring campaign records with pagination metadata.
/// </summary>
/// <param name="TotalCount">Total number of campaigns (before pagination).</param>
/// <param name="Skip">Number of campaigns skipped (offset into full dataset).</param>
/// <param name="Take">Maximum number of campaigns in this page (page size).</param>
/// <param name="HasMore">Whether there are more campaigns after this page.</param>
/// <param name="Items">Campaign records in this page.</param>
public sealed record MonitoringCampaignPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringCampaignRecord> Items);
