/*
 * Immutable records for the input and result of a tool trust check. The result reports whether
 * trust is required and granted, the fingerprint and algorithm, and details of the matching trust
 * entry. It also carries any warnings and errors that were collected.
 */
using System;
using System.Collections.Generic;

namespace Talletix.Services;

public sealed record RemoteOpsToolTrustInput(
    string ToolName,
    string Scope,
    string WorkflowName,
    string DeclaredScriptPath,
    string ResolvedScriptPath,
    string CombinedSource,
    int? TimeoutMs,
    IReadOnlyList<string> HeaderNames,
    string ParametersJson);

public sealed record RemoteOpsToolTrustEvaluation(
    string ToolName,
    bool Required,
    bool Trusted,
    string Status,
    string Reason,
    string Fingerprint,
    string ScriptPath,
    string Scope,
    string WorkflowName,
    string TrustEntryId,
    string TrustedBy,
    DateTimeOffset? TrustedAt,
    DateTimeOffset? ExpiresAt,
    string Algorithm,
    string ManifestPath,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
