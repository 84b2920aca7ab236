/*
 * Immutable request and preview records for drafting, diffing, upserting and deleting pipeline
 * definitions; they carry data only, with no logic.
 */
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Every field defaults to null, so callers may set any subset.
/// </summary>
public sealed record PipelineAuthoringDraftRequest(
    string? Id = null,
    string? ExtractorId = null,
    string? DestinationId = null,
    string? DestinationKind = null,
    string? ValidatorId = null,
    string? MapperId = null,
    string? Label = null,
    string? Description = null,
    string? WorkflowName = null,
    PipelineAuthoringBounds? Bounds = null,
    string? ExpectedHash = null,
    PipelineDefinition? Pipeline = null);

public sealed record PipelineAuthoringDiffRequest(
    PipelineAuthoringDraftRequest Draft,
    bool IncludeContent = false);

/// <summary>
/// ExpectedHash here is separate from the one inside Draft; Confirm and Replace default off, and
/// the three checks default on.
/// </summary>
public sealed record PipelineAuthoringUpsertRequest(
    PipelineAuthoringDraftRequest Draft,
    string? ExpectedHash = null,
    bool Confirm = false,
    bool Replace = false,
    bool RunValidation = true,
    bool RunPreflight = true,
    bool RunExecutionPlan = true);

public sealed record PipelineAuthoringDeleteRequest(
    string? Id = null,
    string? ExpectedHash = null,
    bool Confirm = false,
    bool RunValidation = true);

/// <summary>
/// PipelineCount is stored apart from Pipelines, and nothing here keeps the two equal.
/// </summary>
public sealed record PipelineAuthoringManifestPreview(
    int Version,
    int PipelineCount,
    IReadOnlyList<PipelineDefinition> Pipelines);
