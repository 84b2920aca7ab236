/*
 * Declares one immutable positional record that bundles a recovery action's targeting, limits,
 * flags and source references, with no logic of its own.
 */
namespace Talletix.Services;

/// <summary>
/// Record equality compares SampleItemIds and Effects by list reference, not by their contents.
/// </summary>
public sealed record WorkflowRecoveryAction(
    string ActionId,
    string Kind,
    string Title,
    string Description,
    string Severity,
    string? WorkflowName,
    string? OperationId,
    string? TargetQueue,
    string? TargetRunId,
    string? TargetStage,
    string? TargetState,
    string? TargetSearchText,
    IReadOnlyList<string> SampleItemIds,
    bool Recommended,
    bool Enabled,
    string? DisabledReason,
    string Risk,
    IReadOnlyList<string> Effects,
    bool RequiresPreview,
    bool RequiresConfirmation,
    int DefaultLimit,
    int MaxLimit,
    string? SourceHintId,
    string? SourceModuleId,
    string? RelatedScriptPath);
