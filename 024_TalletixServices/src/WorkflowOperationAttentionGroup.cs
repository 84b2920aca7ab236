/*
 * Immutable record: a titled severity count, its recommended action, and console, queue and stage
 * targets.
 */
namespace Talletix.Services;

public sealed record WorkflowOperationAttentionGroup(
    string Severity,
    string Title,
    int Count,
    string Detail,
    string RecommendedAction,
    string TargetConsole,
    string TargetQueue,
    string TargetStage,
    string? TargetFilter = null);
