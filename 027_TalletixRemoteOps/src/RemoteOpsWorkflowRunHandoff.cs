/*
 * Immutable record of one workflow-run handoff between two stages, with its counts.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsWorkflowRunHandoff(
    string FromStage,
    string ToStage,
    string Status,
    int FromSucceededCount,
    int ToTotalCount,
    int ToProblemCount,
    int EstimatedGapCount);
