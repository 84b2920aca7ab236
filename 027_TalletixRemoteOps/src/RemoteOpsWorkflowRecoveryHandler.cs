/*
 * Exposes queue and ledger consistency and recovery actions for a workflow over RPC. Each method
 * rejects unknown parameter names, requires an open workspace, bounds its numeric inputs and
 * delegates to the consistency or recovery service. Execution follows plan and preview: the
 * preview hash from Preview can be sent back to Execute, which recomputes the preview and refuses
 * to run when the hashes differ. Preview and Execute wrap the service result with the active
 * workflow name.
 */
using System.Text.Json;
using Talletix.Services;

namespace Talletix.RemoteOps;

/// <summary>
/// workflows.active.consistency.get and workflows.active.recovery.*: queue/ledger drift of the active
/// workflow and the recovery actions offered for it. Execution needs confirm: true and, when a
/// previewHash is given, a preview that still matches.
/// </summary>
public sealed class RemoteOpsWorkflowRecoveryHandler
{
    /// <summary>
    /// Stamped on the consistency report only; the recovery plan carries the service's own version.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Clamp ceilings: both scan limits default to 5000 and may go to 50,000, sampleLimit defaults
    /// to 25 within 0..250, maxActions defaults to 100 within 1..1000, and an action limit, when
    /// given, lies within 1..10,000.
    /// </summary>
    private const int MaxScanLimit = 50_000;
    private const int MaxSampleLimit = 250;
    private const int MaxActions = 1000;
    private const int MaxActionLimit = 10_000;

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IQueueLedgerConsistencyService _consistency;
    private readonly IWorkflowRecoveryActionService _recovery;

    public RemoteOpsWorkflowRecoveryHandler(
        IMcpWorkspaceServices workspaceServices,
        IQueueLedgerConsistencyService consistency,
        IWorkflowRecoveryActionService recovery)
    {
        _workspaceServices = workspaceServices;
        _consistency = consistency;
        _recovery = recovery;
    }

    public RemoteOpsWorkflowConsistencyReport GetConsistency(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters,
            "workflow", "workflowName", "runId", "stage", "queueNames", "includeDeadLetters", "queueScanLimit", "ledgerScanLimit", "sampleLimit");
        EnsureWorkspace();
        // Falls back to the active workflow when neither workflow nor workflowName is given.
        var workflowName = RemoteOpsParameterReader.GetStringParam(parameters, "workflow")
            ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName")
            ?? _workspaceServices.ActiveWorkflowName;
        // An empty or missing list is sent to the service as null rather than as an empty list.
        var queueNames = RemoteOpsParameterReader.GetStringArrayParam(parameters, "queueNames");
        var report = _consistency.GetReport(new QueueLedgerConsistencyRequest
        {
            WorkflowName = workflowName,
            RunId = RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
            Stage = RemoteOpsParameterReader.GetStringParam(parameters, "stage"),
            QueueNames = queueNames.Count > 0 ? queueNames : null,
            IncludeDeadLetters = RemoteOpsParameterReader.GetBoolParam(parameters, "includeDeadLetters"),
            QueueScanLimit = RemoteOpsParameterReader.GetIntParam(parameters, "queueScanLimit", 5000, 1, MaxScanLimit),
            LedgerScanLimit = RemoteOpsParameterReader.GetIntParam(parameters, "ledgerScanLimit", 5000, 1, MaxScanLimit),
            SampleLimit = RemoteOpsParameterReader.GetIntParam(parameters, "sampleLimit", 25, 0, MaxSampleLimit),
        });

        // IssueCount is summed from the bucket counts, independent of how many sample issues the
        // report returns.
        return new RemoteOpsWorkflowConsistencyReport(
            SchemaVersion,
            DateTimeOffset.UtcNow,
            _workspaceServices.CurrentWorkspace?.Name,
            workflowName,
            report.QueueNames,
            report.QueueRowsScanned,
            report.LedgerItemsScanned,
            report.Buckets.Sum(bucket => bucket.Count),
            report.Buckets,
            report.Issues.Select(issue => new RemoteOpsWorkflowConsistencySample(
                issue.QueueName, issue.QueueItemId, issue.QueueRowSource, issue.LedgerItemId, issue.ItemKey, issue.Stage, issue.State, issue.Message)).ToArray(),
            report.RecommendedActions.Select(action => new RemoteOpsWorkflowConsistencyRecommendedAction(
                action.ActionKind, action.Title, action.CandidateCount, action.Message)).ToArray());
    }

    public RemoteOpsWorkflowRecoveryPlan GetPlan(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "maxActions");
        EnsureWorkspace();
        // maxActions is clamped before the service builds the plan; ActionCount is the number of
        // actions that come back.
        var plan = _recovery.GetPlan(new WorkflowRecoveryPlanRequest(RemoteOpsParameterReader.GetIntParam(parameters, "maxActions", 100, 1, MaxActions)));
        return new RemoteOpsWorkflowRecoveryPlan(
            plan.SchemaVersion,
            plan.GeneratedAt,
            plan.WorkspaceName,
            plan.WorkspacePath,
            plan.ActiveWorkflowName,
            plan.Actions.Count,
            plan.Actions,
            plan.Warnings);
    }

    public RemoteOpsWorkflowRecoveryPreview Preview(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "actionId", "limit");
        EnsureWorkspace();
        // actionId is required; limit stays null when absent.
        var preview = _recovery.Preview(new WorkflowRecoveryPreviewRequest(
            RemoteOpsParameterReader.GetRequiredStringParam(parameters, "actionId"),
            RemoteOpsParameterReader.GetNullableIntParam(parameters, "limit", 1, MaxActionLimit)));
        return new RemoteOpsWorkflowRecoveryPreview(_workspaceServices.ActiveWorkflowName, preview);
    }

    public RemoteOpsWorkflowRecoveryExecutionResult Execute(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, "actionId", "previewHash", "limit", "confirm");
        EnsureWorkspace();
        var actionId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "actionId");
        var previewHash = RemoteOpsParameterReader.GetStringParam(parameters, "previewHash");
        var limit = RemoteOpsParameterReader.GetNullableIntParam(parameters, "limit", 1, MaxActionLimit);
        // confirm defaults to false, so it must be sent as true. This check runs before any
        // preview is recomputed.
        if (!RemoteOpsParameterReader.GetBoolParam(parameters, "confirm"))
        {
            throw RemoteOpsParameterReader.InvalidParams("Parameter 'confirm' must be true to execute a recovery action.", new { parameter = "confirm" });
        }

        // A hash from an older preview means the candidates changed since the operator looked.
        if (previewHash is not null)
        {
            // The preview is recomputed with the same actionId and limit that the execution will
            // use, and the hashes are compared ordinally.
            var current = _recovery.Preview(new WorkflowRecoveryPreviewRequest(actionId, limit));
            if (!string.Equals(current.PreviewHash, previewHash, StringComparison.Ordinal))
            {
                throw new RemoteOpsRpcException(RemoteOpsErrorCodes.Conflict, "Recovery preview is stale. Request a fresh preview before executing.", new { actionId, previewHash, currentPreviewHash = current.PreviewHash });
            }
        }

        // Without a previewHash the action runs with no staleness check. Confirm is passed as true
        // because the check above already required it.
        var result = _recovery.Execute(new WorkflowRecoveryExecuteRequest(actionId, previewHash, limit, Confirm: true));
        return new RemoteOpsWorkflowRecoveryExecutionResult(_workspaceServices.ActiveWorkflowName, result);
    }

    private void EnsureWorkspace()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(RemoteOpsErrorCodes.WorkspaceUnavailable, "Workspace is not open.", new { workspaceOpen = false });
        }
    }
}

public sealed record RemoteOpsWorkflowConsistencyReport(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    string? WorkspaceName,
    string? WorkflowName,
    IReadOnlyList<string> QueueNames,
    int QueueRowsScanned,
    int LedgerItemsScanned,
    int IssueCount,
    IReadOnlyList<QueueLedgerConsistencyBucket> Buckets,
    IReadOnlyList<RemoteOpsWorkflowConsistencySample> Samples,
    IReadOnlyList<RemoteOpsWorkflowConsistencyRecommendedAction> RecommendedActions);

public sealed record RemoteOpsWorkflowRecoveryPlan(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    string? WorkspaceName,
    string? WorkspacePath,
    string? ActiveWorkflowName,
    int ActionCount,
    IReadOnlyList<WorkflowRecoveryAction> Actions,
    IReadOnlyList<string> Warnings);

public sealed record RemoteOpsWorkflowRecoveryPreview(string? ActiveWorkflowName, WorkflowRecoveryPreview Preview);

public sealed record RemoteOpsWorkflowRecoveryExecutionResult(string? ActiveWorkflowName, WorkflowRecoveryExecutionResult Result);
