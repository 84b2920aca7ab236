/*
 * Two positional records carry data about one file in a named workspace: file-system facts, role
 * and scope, whether a reload is suggested, and lists of references, related files, action hints
 * and warnings.
 */
using System;
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>
/// Size and LastWriteTimeUtc are nullable, so readers must handle missing values; record equality
/// compares every property, and the list properties compare by reference.
/// </summary>
public sealed record RemoteOpsWorkspaceFileContextResult(
    string WorkspaceName,
    string WorkspacePath,
    string Path,
    bool Exists,
    string Kind,
    string Language,
    string Extension,
    long? Size,
    DateTime? LastWriteTimeUtc,
    string Hash,
    string Role,
    string Scope,
    string WorkflowName,
    IReadOnlyList<string> RuntimeAreas,
    bool ReloadRecommended,
    string ReloadScope,
    IReadOnlyList<RemoteOpsWorkspaceFileReference> References,
    IReadOnlyList<RemoteOpsWorkspaceFileRelatedFile> RelatedFiles,
    IReadOnlyList<RemoteOpsWorkspaceFileActionHint> Actions,
    IReadOnlyList<RemoteOpsWorkspaceFileWarning> Warnings);

/// <summary>
/// Enabled is a nullable bool, so it has three states: true, false or null.
/// </summary>
public sealed record RemoteOpsWorkspaceFileReference(
    string Kind,
    string Name,
    string Path,
    string ScriptPath,
    string QueueName,
    string WorkflowName,
    string Scope,
    string Description,
    bool? Enabled);
