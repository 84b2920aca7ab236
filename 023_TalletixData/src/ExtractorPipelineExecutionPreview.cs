/*
 * Holds an immutable snapshot of whether an extractor pipeline run is ready, with its target,
 * store collections, expected mutations, requirements, blockers and warnings.
 */
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Record equality compares the list members through their own Equals, so equal contents held in
/// separate lists or arrays are unequal; callers may omit the last three members, which default to
/// null.
/// </summary>
public sealed record ExtractorPipelineExecutionPreview(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    bool StoreOpen,
    DateTimeOffset GeneratedAt,
    string PreviewHash,
    string PipelineId,
    string ExtractorId,
    bool ExecutionReady,
    string Status,
    PipelineExecutionDestination Destination,
    PipelineExecutionTargetSummary ExecutionTarget,
    PipelineExecutionStoreCollectionSet StoreCollections,
    IReadOnlyList<string> ExpectedMutations,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    string ConfirmationText,
    ExtractorCertificationPlanItem Extractor,
    PipelineDiagnosticsSummary Diagnostics,
    PipelineExecutionQueuePreview? Queue = null,
    PipelineExecutionBounds? Bounds = null,
    PipelineExecutionWorkflowRunPreview? WorkflowRun = null);
