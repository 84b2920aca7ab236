/*
 * Immutable record carrying the labels, status, counts and recommended action that describe a
 * handoff between two workflow stages; it holds values only.
 */
namespace Talletix.Services;

public sealed record WorkflowOperationHandoffState(
    string FromStage,
    string ToStage,
    string Description,
    string Status,
    int FromTotalCount,
    int FromCompletedCount,
    int FromProblemCount,
    int ToTotalCount,
    int ToQueuedCount,
    int ToRunningCount,
    int ToCompletedCount,
    int ToProblemCount,
    int EstimatedGapCount,
    string RecommendedAction);
