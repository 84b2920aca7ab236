/*
 * Immutable records carry the inputs for building a plan, previewing one action by id and
 * executing it, plus the plan that results, with its workspace details, actions and warnings.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Data;
using Talletix.Scripting;
using Microsoft.Data.Sqlite;

namespace Talletix.Services;

/// <summary>
/// Callers that omit MaxActions get 1000.
/// </summary>
public sealed record WorkflowRecoveryPlanRequest(int MaxActions = 1000);

public sealed record WorkflowRecoveryPreviewRequest(string ActionId, int? Limit = null);

/// <summary>
/// Confirm is false unless the caller sets it, and PreviewHash and Limit stay null when omitted.
/// </summary>
public sealed record WorkflowRecoveryExecuteRequest(string ActionId, string? PreviewHash = null, int? Limit = null, bool Confirm = false);

public sealed record WorkflowRecoveryPlan(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName,
    IReadOnlyList<WorkflowRecoveryAction> Actions,
    IReadOnlyList<string> Warnings);
