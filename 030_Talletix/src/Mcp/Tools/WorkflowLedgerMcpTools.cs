/*
 * Every tool goes through Use, which requires an open workspace with a ledger. Use serializes
 * whatever the lambda returns, turns a null result into a not-found error and turns the expected
 * exception types into {"error": ...}. Paging and item limits are clamped before they reach the
 * ledger. Tools that take dates parse them before calling Use, so a bad date is reported even when
 * no workspace is open.
 */
using System.ComponentModel;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;
using ModelContextProtocol.Server;

namespace Talletix.Mcp.Tools;

/// <summary>
/// Workflow ledger tools over the active workspace's ledger; results are the JSON shapes of
/// WorkflowLedgerMcpFormatter, and failures come back as {"error": ...}.
/// </summary>
[McpServerToolType]
public static class WorkflowLedgerMcpTools
{
    /// <summary>
    /// A negative skip becomes 0, and take is held to 1–500. For example, take=0 becomes 1 and
    /// take=9999 becomes 500.
    /// </summary>
    [McpServerTool(Name = "ListWorkflowRuns", ReadOnly = true), Description("List workflow runs, newest first.")]
    public static string ListWorkflowRuns(IMcpWorkspaceServices workspace, string? workflowName = null, string? status = null, int skip = 0, int take = 50) =>
        Use(workspace, ledger => ledger.ListRuns(workflowName!, status!, Math.Max(0, skip), Math.Clamp(take, 1, 500)).Select(WorkflowLedgerMcpFormatter.Run).ToArray());

    /// <summary>
    /// A missing run returns the not-found message naming the requested id instead of a null
    /// payload.
    /// </summary>
    [McpServerTool(Name = "GetWorkflowRun", ReadOnly = true), Description("Get one workflow run by id.")]
    public static string GetWorkflowRun(IMcpWorkspaceServices workspace, string runId) =>
        Use(workspace, ledger => ledger.GetRun(runId) is { } run ? WorkflowLedgerMcpFormatter.Run(run) : null, $"Workflow run '{runId}' was not found.");

    /// <summary>
    /// Item listing allows up to 1000 rows, unlike the 500 allowed for runs.
    /// </summary>
    [McpServerTool(Name = "ListWorkflowItems", ReadOnly = true), Description("List workflow items filtered by workflow, run, stage and state.")]
    public static string ListWorkflowItems(IMcpWorkspaceServices workspace, string? workflowName = null, string? runId = null, string? stage = null, string? state = null, int skip = 0, int take = 100) =>
        Use(workspace, ledger => ledger.QueryItems(new WorkflowItemQuery
        {
            WorkflowName = workflowName,
            RunId = runId,
            Stage = stage,
            State = state,
            Skip = Math.Max(0, skip),
            Take = Math.Clamp(take, 1, 1000)
        }).Select(WorkflowLedgerMcpFormatter.Item).ToArray());

    /// <summary>
    /// When itemId is given it wins, and workflowName and itemKey are ignored. Otherwise the lookup
    /// uses the name and key pair.
    /// </summary>
    [McpServerTool(Name = "GetWorkflowItem", ReadOnly = true), Description("Get one workflow item by id, or by workflow name and item key.")]
    public static string GetWorkflowItem(IMcpWorkspaceServices workspace, string? itemId = null, string? workflowName = null, string? itemKey = null) =>
        Use(workspace, ledger => (itemId is not null ? ledger.GetItemById(itemId) : ledger.GetItem(workflowName!, itemKey!)) is { } item ? WorkflowLedgerMcpFormatter.Item(item) : null, "Workflow item was not found.");

    [McpServerTool(Name = "ListWorkflowItemEvents", ReadOnly = true), Description("List the events recorded for a workflow item.")]
    public static string ListWorkflowItemEvents(IMcpWorkspaceServices workspace, string itemId, int skip = 0, int take = 200) =>
        Use(workspace, ledger => ledger.GetEventsForItem(itemId, Math.Max(0, skip), Math.Clamp(take, 1, 1000)).Select(WorkflowLedgerMcpFormatter.Event).ToArray());

    [McpServerTool(Name = "ListWorkflowItemArtifacts", ReadOnly = true), Description("List the artifacts attached to a workflow item.")]
    public static string ListWorkflowItemArtifacts(IMcpWorkspaceServices workspace, string itemId) =>
        Use(workspace, ledger => ledger.GetArtifactsForItem(itemId).Select(WorkflowLedgerMcpFormatter.Artifact).ToArray());

    [McpServerTool(Name = "RetryWorkflowItem"), Description("Make a failed workflow item ready for retry, optionally not before retryReadyAt (ISO-8601).")]
    public static string RetryWorkflowItem(IMcpWorkspaceServices workspace, string itemId, string? retryReadyAt = null)
    {
        // A date that fails to parse returns its error before the ledger is touched.
        if (!WorkflowLedgerMcpFormatter.TryParseRetryReadyAt(retryReadyAt, out var nextRetryAt, out var error))
            return WorkflowLedgerMcpFormatter.SerializeError(error!);
        return Use(workspace, ledger => WorkflowLedgerMcpFormatter.Item(ledger.RetryItem(itemId, nextRetryAt)));
    }

    [McpServerTool(Name = "BulkUpdateWorkflowItems"), Description("Retry, cancel or dead-letter workflow items chosen by id or by workflow/run/stage/state filter. action is retry, cancel or deadLetter.")]
    public static string BulkUpdateWorkflowItems(
        IMcpWorkspaceServices workspace,
        string action,
        string[]? itemIds = null,
        string? workflowName = null,
        string? runId = null,
        string? stage = null,
        string? state = null,
        string? reason = null,
        string? retryReadyAt = null,
        int maxItems = 100)
    {
        if (!WorkflowLedgerMcpFormatter.TryParseRetryReadyAt(retryReadyAt, out var nextRetryAt, out var error))
            return WorkflowLedgerMcpFormatter.SerializeError(error!);
        // Explicit ids override the filter. An empty array counts as no ids, so the
        // workflow/run/stage/state filter is used instead. maxItems is clamped once for both the
        // query Take and MaxItems, so 5000 becomes 1000.
        var request = new WorkflowBulkMutationRequest
        {
            ItemIds = itemIds,
            Query = itemIds is { Length: > 0 } ? null : new WorkflowItemQuery { WorkflowName = workflowName, RunId = runId, Stage = stage, State = state, Take = Math.Clamp(maxItems, 1, 1000) },
            MaxItems = Math.Clamp(maxItems, 1, 1000),
            NextRetryAt = nextRetryAt,
            Reason = reason
        };
        // An unknown action throws inside Use, so it comes back as {"error": ...} rather than
        // escaping the tool.
        return Use(workspace, ledger => action switch
        {
            "retry" => WorkflowLedgerMcpFormatter.BulkMutationResult(ledger.BulkRetryItems(request)),
            "cancel" => WorkflowLedgerMcpFormatter.BulkMutationResult(ledger.BulkCancelItems(request)),
            "deadLetter" => WorkflowLedgerMcpFormatter.BulkMutationResult(ledger.BulkDeadLetterItems(request)),
            _ => throw new ArgumentException("action must be retry, cancel or deadLetter")
        });
    }

    [McpServerTool(Name = "PruneWorkflowLedger"), Description("Delete terminal ledger history of a workflow older than a date (ISO-8601); dryRun only counts.")]
    public static string PruneWorkflowLedger(IMcpWorkspaceServices workspace, string workflowName, string olderThan, bool dryRun = true, bool includeStandaloneTerminalItems = false, bool vacuum = false)
    {
        // Pruning needs a date. A parse failure or an empty result is an error, and the fixed text
        // is used when the parser gave no message.
        if (!WorkflowLedgerMcpFormatter.TryParseDateTime(olderThan, nameof(olderThan), out var olderThanUtc, out var error) || olderThanUtc is null)
            return WorkflowLedgerMcpFormatter.SerializeError(error ?? "olderThan is required");
        var options = new WorkflowLedgerRetentionOptions { WorkflowName = workflowName, OlderThanUtc = olderThanUtc.Value, IncludeStandaloneTerminalItems = includeStandaloneTerminalItems, Vacuum = vacuum };
        // dryRun defaults to true, so a call that omits it only previews the counts.
        return Use(workspace, ledger => WorkflowLedgerMcpFormatter.RetentionResult(dryRun ? ledger.PreviewRetention(options) : ledger.PruneRetention(options)));
    }

    [McpServerTool(Name = "ImportWorkflowLedger"), Description("Import workflow ledger history exported as JSON; records already present are skipped.")]
    public static string ImportWorkflowLedger(IMcpWorkspaceServices workspace, string exportJson) =>
        Use(workspace, ledger =>
        {
            // Web defaults accept camelCase export JSON. A literal null becomes an
            // ArgumentException, and malformed JSON throws a JsonException; Use reports both as
            // errors.
            var export = JsonSerializer.Deserialize<WorkflowLedgerExport>(exportJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new ArgumentException("exportJson is empty");
            return WorkflowLedgerMcpFormatter.ImportResult(ledger.ImportHistory(export));
        });

    /// <summary>
    /// notFound is returned only when the lambda yields null. Exceptions of types other than those
    /// filtered below reach the MCP caller.
    /// </summary>
    private static string Use(IMcpWorkspaceServices workspace, Func<IWorkflowLedgerRepository, object?> action, string notFound = "Not found.")
    {
        if (workspace.CurrentWorkspace is null || workspace.WorkflowLedger is not { } ledger)
            return WorkflowLedgerMcpFormatter.SerializeError("No workspace with a workflow ledger is open.");
        try
        {
            return action(ledger) is { } value ? WorkflowLedgerMcpFormatter.SerializeObject(value) : WorkflowLedgerMcpFormatter.SerializeError(notFound);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException or JsonException)
        {
            return WorkflowLedgerMcpFormatter.SerializeError(ex.Message);
        }
    }
}
