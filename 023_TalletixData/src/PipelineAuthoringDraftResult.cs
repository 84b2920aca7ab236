using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Describes readiness signals for one component that a draft reason references.
/// </summary>
/// <param name="Kind">The component category, such as <c>asset-pack</c>, <c>asset</c>, <c>program</c>, or <c>action</c>.</param>
/// <param name="Id">The referenced component identifier.</param>
/// <param name="Label">The authored reason label.</param>
/// <param name="Found">Whether the component was found in the current workspace.</param>
/// <param name="PipelineReady">Whether the component can be used in a new pipeline manifest.</param>
/// <param name="Status">A short readiness status.</param>
/// <param name="Warnings">Optional readiness warnings.</param>
/// <param name="Blockers">Readiness blockers that require an explicit waiver or repair.</param>
public sealed record PipelineAuthoringComponentReadiness(
    string Kind,
    string Id,
    string Label,
    bool Found,
    bool PipelineReady,
    string Status,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Blockers);

/// <summary>
/// Describes a read-only pipeline manifest draft for AI authoring review.
/// </summary>
/// <param name="WorkspaceName">The open workspace display name.</param>
/// <param name="WorkspacePath">The open workspace path.</param>
/// <param name="WorkspaceOpen">Whether a workspace was available for component readiness checks.</param>
/// <param name="GeneratedAt">The UTC draft generation timestamp.</param>
/// <param name="Path">The v1 pipeline path guidance used by the renderer and later apply request.</param>
/// <param name="ManifestExists">Whether that v1 path already exists.</param>
/// <param name="ExpectedHash">The expected v1 file hash when the file already exists.</param>
/// <param name="PipelineId">The deterministic manifest pipeline identifier.</param>
/// <param name="Pipeline">The pipeline definition that would be written by the renderer.</param>
/// <param name="Manifest">The closed, unknown-field-rejecting v1 manifest preview.</param>
/// <param name="ContentHash">The SHA-256 hash of the rendered v1 manifest JSON.</param>
/// <param name="Components">Readiness rows for referenced shared components.</param>
/// <param name="Warnings">Non-blocking caveats for the draft.</param>
/// <param name="Blockers">Blocking caveats that require review before apply.</param>
/// <param name="NextActions">Read-only next actions for a human or provider-backed adapter.</param>
public sealed record PipelineAuthoringDraftResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    DateTimeOffset GeneratedAt,
    string Path,
    bool ManifestExists,
    string ExpectedHash,
    string PipelineId,
    PipelineDefinition Pipeline,
    PipelineAuthoringManifestPreview Manifest,
    string ContentHash,
    IReadOnlyList<PipelineAuthoringComponentReadiness> Components,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> NextActions);
