/*
 * Immutable result holding the active workflow name, a total count and tool summary items.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsToolsListResult(
    string ActiveWorkflowName,
    int TotalCount,
    IReadOnlyList<RemoteOpsToolSummary> Items)
{
}
