/*
 * Immutable result records for authoring a pipeline in a workspace, one for create-or-replace and
 * one for delete, each pairing the workspace and path with before/after hashes, reload guidance, a
 * write summary, manifest validation, warnings and next actions.
 */
using System.Security.Cryptography;
using LiteDB;
using Talletix.Semantics.Pipelines;

namespace Talletix.Data;

/// <summary>
/// Created and Replaced are separate flags, and OldHash and NewHash are nullable, so either side of
/// the hash comparison may be absent.
/// </summary>
public sealed record PipelineAuthoringUpsertResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    DateTimeOffset GeneratedAt,
    string Path,
    string PipelineId,
    bool Created,
    bool Replaced,
    string? OldHash,
    string? NewHash,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<string> ClientInvalidations,
    PipelineAuthoringWriteSummary Write,
    PipelineManifestValidationResult Validation,
    PipelinePreflightReport Preflight,
    PipelineExecutionPlan ExecutionPlan,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> NextActions);

/// <summary>
/// Unlike the upsert result, this carries only manifest validation, with no preflight report or
/// execution plan.
/// </summary>
public sealed record PipelineAuthoringDeleteResult(
    string WorkspaceName,
    string WorkspacePath,
    bool WorkspaceOpen,
    DateTimeOffset GeneratedAt,
    string Path,
    string PipelineId,
    bool Deleted,
    string? OldHash,
    string? NewHash,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<string> ClientInvalidations,
    PipelineAuthoringWriteSummary Write,
    PipelineManifestValidationResult Validation,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> NextActions);
