/*
 * Immutable record holding one page of ledger runs for a workflow and status, with its paging
 * values.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsLedgerRunsPage(
    string WorkflowName,
    string Status,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    IReadOnlyList<RemoteOpsLedgerRunSummary> Items);
