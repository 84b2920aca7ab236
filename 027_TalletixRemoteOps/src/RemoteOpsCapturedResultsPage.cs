/*
 * One page of captured result summaries with its counts and a has-more flag.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsCapturedResultsPage(
    IReadOnlyList<RemoteOpsCapturedResultSummary> Items,
    int TotalCount,
    int FilteredCount,
    int Skip,
    int Take,
    bool HasMore);
