namespace Talletix.Data;

/// <summary>
/// Represents one assembled page of latest monitoring observations.
/// </summary>
/// <param name="TotalCount">Full history count after filtering.</param>
/// <param name="Skip">Number of ordered records skipped before this page.</param>
/// <param name="Take">Requested page size.</param>
/// <param name="HasMore">Indicates whether more result records remain.</param>
/// <param name="Items">Rows published in this page.</param>
public sealed record MonitoringLatestPage(
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<MonitoringLatestRecord> Items);
