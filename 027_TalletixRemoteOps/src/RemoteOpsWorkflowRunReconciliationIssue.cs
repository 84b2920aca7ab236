/*
 * Immutable record of one reconciliation issue reported for a workflow run.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkflowRunReconciliationIssue(
    string Code,
    string Severity,
    string Source,
    int Count,
    string Reference);
