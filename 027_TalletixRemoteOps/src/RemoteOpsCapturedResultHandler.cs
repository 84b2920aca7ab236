/*
 * Serves captured worker results from the open workspace's repository: one result by task id or
 * result id, or a filtered, paged list. Each public method rejects unknown parameter names, then
 * gets the repository through GetRepository, which raises RPC error -32004 when no workspace or
 * repository is open. Repository records are mapped to summaries, and the detail view also parses
 * the stored payload, error and source-metadata JSON into structured values when possible.
 */
using Talletix.Data;
using Talletix.Services;
using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// Captured worker-result surface exposed by the Remote Ops server.
/// </summary>
public sealed class RemoteOpsCapturedResultHandler
{
    /// <summary>
    /// A list page holds 100 results by default and at most 1000. skip can go up to one million.
    /// </summary>
    private const int DefaultResultPageSize = 100;
    public const int MaxResultPageSize = 1000;
    private const int MaxResultSkip = 1_000_000;

    private readonly IMcpWorkspaceServices _workspaceServices;

    public RemoteOpsCapturedResultHandler(IMcpWorkspaceServices workspaceServices)
    {
        _workspaceServices = workspaceServices;
    }

    public RemoteOpsCapturedResultDetail GetTaskResult(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["taskId"]);
        var taskId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "taskId");
        // Looks up by task id rather than by result id. A missing result is an invalid-parameter
        // error, not an empty response.
        var result = GetRepository().GetByTaskId(taskId);
        if (result is null)
        {
            throw RemoteOpsParameterReader.InvalidParams(
                $"Captured result for task '{taskId}' was not found.",
                new { taskId });
        }

        return CreateDetail(result);
    }

    public RemoteOpsCapturedResultsPage ListWorkerResults(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "sourceKind",
            "status",
            "taskId",
            "toolName",
            "scriptPath",
            "queueName",
            "queueItemKey",
            "workflow",
            "workflowName",
            "runId",
            "ledgerItemId",
            "stage",
            "state",
            "createdAfter",
            "createdBefore",
            "updatedAfter",
            "updatedBefore",
            "skip",
            "take"
        ]);

        // Every filter is optional and left null when absent. The repository receives them
        // together with skip and take and returns the counts and the more-results flag that are
        // passed back.
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultResultPageSize, MaxResultPageSize);
        var page = GetRepository().Query(new CapturedResultQuery
        {
            SourceKind = RemoteOpsParameterReader.GetStringParam(parameters, "sourceKind"),
            Status = RemoteOpsParameterReader.GetStringParam(parameters, "status"),
            TaskId = RemoteOpsParameterReader.GetStringParam(parameters, "taskId"),
            ToolName = RemoteOpsParameterReader.GetStringParam(parameters, "toolName"),
            ScriptPath = RemoteOpsParameterReader.GetStringParam(parameters, "scriptPath"),
            QueueName = RemoteOpsParameterReader.GetStringParam(parameters, "queueName"),
            QueueItemKey = RemoteOpsParameterReader.GetStringParam(parameters, "queueItemKey"),
            WorkflowName = RemoteOpsParameterReader.GetStringParam(parameters, "workflow")
                ?? RemoteOpsParameterReader.GetStringParam(parameters, "workflowName"),
            RunId = RemoteOpsParameterReader.GetStringParam(parameters, "runId"),
            LedgerItemId = RemoteOpsParameterReader.GetStringParam(parameters, "ledgerItemId"),
            Stage = RemoteOpsParameterReader.GetStringParam(parameters, "stage"),
            State = RemoteOpsParameterReader.GetStringParam(parameters, "state"),
            CreatedAfter = GetDateTimeParam(parameters, "createdAfter"),
            CreatedBefore = GetDateTimeParam(parameters, "createdBefore"),
            UpdatedAfter = GetDateTimeParam(parameters, "updatedAfter"),
            UpdatedBefore = GetDateTimeParam(parameters, "updatedBefore"),
            Skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxResultSkip),
            Take = take
        });

        return new RemoteOpsCapturedResultsPage(
            page.Items.Select(CreateSummary).ToArray(),
            page.TotalCount,
            page.FilteredCount,
            page.Skip,
            page.Take,
            page.HasMore);
    }

    public RemoteOpsCapturedResultDetail GetWorkerResult(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["resultId"]);
        var resultId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "resultId");
        var result = GetRepository().GetById(resultId);
        if (result is null)
        {
            throw RemoteOpsParameterReader.InvalidParams(
                $"Captured result '{resultId}' was not found.",
                new { resultId });
        }

        return CreateDetail(result);
    }

    /// <summary>
    /// Both failures use code -32004. The data object tells apart a closed workspace from an open
    /// workspace with no results repository.
    /// </summary>
    private ICapturedResultRepository GetRepository()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceOpen = false, capturedResultsAvailable = false });
        }

        if (_workspaceServices.CapturedResults is null)
        {
            throw new RemoteOpsRpcException(-32004, "Captured results repository is not open.", new { workspaceOpen = true, capturedResultsAvailable = false });
        }

        return _workspaceServices.CapturedResults;
    }

    /// <summary>
    /// The summary is built first, and then the three JSON texts are parsed one by one; each can
    /// end up null, a JSON value or raw text.
    /// </summary>
    private static RemoteOpsCapturedResultDetail CreateDetail(CapturedResult result)
    {
        return new RemoteOpsCapturedResultDetail(
            CreateSummary(result),
            ParseOptionalJson(result.PayloadJson),
            ParseOptionalJson(result.ErrorJson),
            ParseOptionalJson(result.SourceMetadataJson));
    }

    private static RemoteOpsCapturedResultSummary CreateSummary(CapturedResult result)
    {
        return new RemoteOpsCapturedResultSummary(
            result.ResultId,
            result.IdempotencyKey,
            result.CreatedAt,
            result.UpdatedAt,
            result.Status,
            result.SourceKind,
            result.TaskId,
            result.ToolName,
            result.ScriptPath,
            result.QueueName,
            result.QueueItemKey,
            result.WorkflowName,
            result.RunId,
            result.LedgerItemId,
            result.Stage,
            result.State,
            result.Attempt,
            result.PayloadTooLarge,
            result.PayloadBytes,
            result.PayloadRef,
            !string.IsNullOrWhiteSpace(result.PayloadJson),
            !string.IsNullOrWhiteSpace(result.ErrorJson));
    }

    /// <summary>
    /// Blank text gives null, and text that does not parse is returned as the original string.
    /// </summary>
    private static object? ParseOptionalJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // The root is cloned because the document is disposed when this method returns, and an
            // uncloned element would refer to freed memory.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static DateTime? GetDateTimeParam(JsonElement? parameters, string name)
    {
        var text = RemoteOpsParameterReader.GetStringParam(parameters, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // DateTime.TryParse follows the current culture. A value with no offset is taken as local
        // time before it is converted to UTC, so offsets should be given to avoid an hour shift.
        if (DateTime.TryParse(text, out var value))
        {
            return value.ToUniversalTime();
        }

        throw RemoteOpsParameterReader.InvalidParams(
            $"Parameter '{name}' must be an ISO-8601 timestamp.",
            new { parameter = name, value = text });
    }
}
