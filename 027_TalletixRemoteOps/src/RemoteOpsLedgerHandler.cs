/*
 * Serves remote-ops requests that read and manage the workflow ledger: it lists runs and items,
 * reports a run's counts and reconciliation, and previews and prunes old history. Each public
 * method first checks that only allowed parameters are present, then gets the ledger from the
 * workspace services. It reads the remaining parameters through the shared parameter reader and
 * maps ledger records into remote-ops records. Pruning is a two-step exchange. A preview returns a
 * hash of its options and predicted deletion counts, and a prune only runs when the caller sends
 * that hash back with confirm=true and a fresh preview still produces the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsLedgerHandler
{
    /// <summary>
    /// Page-size and skip limits. Run pages default to 25 and are capped at 100; item pages default
    /// to 250 and are capped at 1000. Skip is capped at 1,000,000 for both runs and items.
    /// MaxItemPageSize is public and has the same value as the private item cap.
    /// </summary>
    private const int DefaultLedgerRunPageSize = 25;
    private const int MaxLedgerRunPageSize = 100;
    private const int DefaultLedgerItemPageSize = 250;
    public const int MaxItemPageSize = 1000;
    private const int MaxLedgerItemPageSize = 1000;
    private const int MaxLedgerSkip = 1000000;
    private readonly IMcpWorkspaceServices _workspaceServices;

    public RemoteOpsLedgerHandler(IMcpWorkspaceServices workspaceServices)
    {
        _workspaceServices = workspaceServices;
    }

    public RemoteOpsLedgerRunsPage GetLedgerRuns(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["workflow", "status", "skip", "take"]);
        var ledger = GetLedgerRepository();
        var workflowName = GetStringParam(parameters, "workflow");
        var status = GetStringParam(parameters, "status");
        var skip = GetLedgerSkipParam(parameters);
        var take = GetTakeParam(parameters, DefaultLedgerRunPageSize, MaxLedgerRunPageSize);
        // One row more than the page size is requested so the extra row can show that another page
        // exists. It is never returned to the caller.
        var runs = ledger.ListRuns(workflowName, status, skip, take + 1);
        var summaries = runs.Take(take).Select(CreateLedgerRunSummary).ToArray();
        // This overview query is scoped only by workflow name, so the total can come from its
        // counts. AttentionTake is 0 because only the counts are needed here. The list and the
        // overview are two separate reads.
        var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery { WorkflowName = workflowName, AttentionTake = 0 });
        // With no status filter the total is every run in the workflow. With a filter it is the
        // matching per-status count, found case-insensitively, or 0 if that status has no entry.
        var filteredCount = status is null ? overview.TotalRuns : CountDictionaryValue(overview.RunCountsByStatus, status);
        return new RemoteOpsLedgerRunsPage(
            workflowName,
            status,
            filteredCount,
            skip,
            take,
            runs.Count > take || skip + summaries.Length < filteredCount,
            summaries);
    }

    public RemoteOpsLedgerRunDetail GetLedgerRun(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["runId"]);
        var ledger = GetLedgerRepository();
        // An unknown run id ends the request with an invalid-params error before any counting is
        // done.
        var run = GetRequiredLedgerRun(ledger, parameters);
        var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            AttentionTake = 0
        });
        // Stage/state counts are a separate query from the overview, scoped to this run within its
        // workflow.
        var stageStates = ledger.CountStageStates(new WorkflowStageStateCountQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id
        });
        return new RemoteOpsLedgerRunDetail(
            CreateLedgerRunSummary(run),
            CreateLedgerOverviewSummary(overview),
            stageStates.Select(CreateStageStateCount).ToArray());
    }

    /// <summary>
    /// Returns the same run-scoped overview and stage/state counts as GetLedgerRun. It flattens
    /// only the item-related overview fields alongside the run id and workflow name, without the
    /// run summary or run-status counts.
    /// </summary>
    public RemoteOpsLedgerRunCounts GetLedgerRunCounts(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["runId"]);
        var ledger = GetLedgerRepository();
        var run = GetRequiredLedgerRun(ledger, parameters);
        var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            AttentionTake = 0
        });
        var stageStates = ledger.CountStageStates(new WorkflowStageStateCountQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id
        });

        return new RemoteOpsLedgerRunCounts(
            run.Id,
            run.WorkflowName,
            overview.TotalItems,
            overview.ItemCountsByState,
            overview.ItemCountsByStage,
            overview.RetryReadyCount,
            overview.ActiveLeaseCount,
            overview.ExpiredLeaseCount,
            overview.AttentionCount,
            stageStates.Select(CreateStageStateCount).ToArray());
    }

    public RemoteOpsLedgerRunReconciliationResult ReconcileLedgerRun(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["runId"]);
        var ledger = GetLedgerRepository();
        var run = GetRequiredLedgerRun(ledger, parameters);
        // The reconciliation query is built from the run, the workspace's ledger display config
        // and the run page cap of 100, which is passed as the last argument.
        var query = WorkflowRunReconciliationQuery.Create(
            run.Id,
            run.WorkflowName,
            _workspaceServices.WorkflowLedgerDisplayConfig,
            MaxLedgerRunPageSize);
        var reconciliation = ledger.ReconcileRun(query);
        return new RemoteOpsLedgerRunReconciliationResult(
            reconciliation.RunId,
            reconciliation.WorkflowName,
            reconciliation.TotalItems,
            reconciliation.StageStateCounts.Select(CreateStageStateCount).ToArray(),
            new RemoteOpsLedgerFetchReconciliation(
                reconciliation.FetchProcessedCount,
                reconciliation.FetchSkippedCount,
                reconciliation.FetchDeadCount,
                reconciliation.FetchRetryReadyCount,
                reconciliation.FetchRunningCount,
                reconciliation.FetchLeasedCount),
            new RemoteOpsLedgerParseIndexReconciliation(
                reconciliation.ParseIndexQueuedCount,
                reconciliation.ParseIndexCompletedCount),
            RemoteOpsOperationalStateHandler.CreateOutcomeProjection(
                reconciliation.OutcomeSummary,
                reconciliation.OutcomeGroups));
    }

    /// <summary>
    /// Read-only: this computes predicted deletion counts and the hash that PruneLedgerRetention
    /// later requires. The ledger is not changed here.
    /// </summary>
    public RemoteOpsLedgerRetentionPreview PreviewLedgerRetention(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["workflow", "olderThanUtc", "includeStandaloneTerminalItems", "vacuum"]);
        var ledger = GetLedgerRepository();
        var options = GetRequiredRetentionOptions(parameters);
        return BuildLedgerRetentionPreview(ledger, options);
    }

    public RemoteOpsLedgerRetentionPruneResult PruneLedgerRetention(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["workflow", "olderThanUtc", "includeStandaloneTerminalItems", "vacuum", "previewHash", "confirm"]);
        var ledger = GetLedgerRepository();
        var options = GetRequiredRetentionOptions(parameters);
        // The hash parameter is read before confirm is checked. A confirm value other than true is
        // then rejected even when the hash would match.
        var previewHash = GetRequiredStringParam(parameters, "previewHash");
        if (!GetBoolParam(parameters, "confirm", defaultValue: false))
        {
            throw InvalidParams("Pruning workflow ledger history requires confirm=true.", new
            {
                confirm = false
            });
        }

        // The preview is recomputed from the current ledger rather than trusted from the caller.
        // If runs, items, events or artifacts eligible for deletion changed since the caller's
        // preview, the counts differ, the hash differs and the prune is refused with a conflict.
        var preview = BuildLedgerRetentionPreview(ledger, options);
        if (!string.Equals(previewHash, preview.PreviewHash, StringComparison.Ordinal))
        {
            throw Conflict("Workflow ledger retention preview is stale. Request a fresh preview before retrying.", new
            {
                workflowName = preview.WorkflowName,
                olderThanUtc = preview.OlderThanUtc
            });
        }

        var result = ledger.PruneRetention(options);
        // The echoed workflow, cutoff and flags come from the recomputed preview, while the
        // deleted counts come from the prune itself. The prune counts need not equal the preview
        // counts.
        return new RemoteOpsLedgerRetentionPruneResult(
            Success: true,
            preview.WorkflowName,
            preview.OlderThanUtc,
            preview.IncludeStandaloneTerminalItems,
            preview.Vacuum,
            result.RunsDeleted,
            result.ItemsDeleted,
            result.EventsDeleted,
            result.ArtifactsDeleted,
            result.Vacuumed,
            previewHash);
    }

    public RemoteOpsLedgerItemsPage GetLedgerItems(JsonElement? parameters)
    {
        RejectUnknownParams(parameters, ["workflow", "runId", "stage", "state", "searchText", "problems", "retryReady", "running", "leased", "terminal", "skip", "take"]);
        var ledger = GetLedgerRepository();
        var take = GetTakeParam(parameters, DefaultLedgerItemPageSize, MaxLedgerItemPageSize);
        // Filtering, counting and paging happen in the repository. The skip and take values sent
        // back are the ones the page reports, not the raw parameters.
        var page = ledger.QueryItemsPage(new WorkflowItemPageQuery
        {
            WorkflowName = GetStringParam(parameters, "workflow"),
            RunId = GetStringParam(parameters, "runId"),
            Stage = GetStringParam(parameters, "stage"),
            State = GetStringParam(parameters, "state"),
            SearchText = GetStringParam(parameters, "searchText"),
            Problems = GetBoolParam(parameters, "problems", defaultValue: false),
            RetryReady = GetBoolParam(parameters, "retryReady", defaultValue: false),
            Running = GetBoolParam(parameters, "running", defaultValue: false),
            Leased = GetBoolParam(parameters, "leased", defaultValue: false),
            Terminal = GetBoolParam(parameters, "terminal", defaultValue: false),
            Skip = GetLedgerSkipParam(parameters),
            Take = take
        });
        var items = page.Items.Select(CreateLedgerItemSummary).ToArray();

        return new RemoteOpsLedgerItemsPage(items, page.TotalCount, page.FilteredCount, page.Skip, page.Take, page.HasMore);
    }

    /// <summary>
    /// The workspace is checked before the ledger. The error data tells the client which one was
    /// missing, while both cases use the same error code.
    /// </summary>
    private IWorkflowLedgerRepository GetLedgerRepository()
    {
        if (_workspaceServices.CurrentWorkspace is null)
        {
            throw new RemoteOpsRpcException(-32004, "Workspace is not open.", new { workspaceRequired = true, ledgerAvailable = false });
        }

        if (_workspaceServices.WorkflowLedger is null)
        {
            throw new RemoteOpsRpcException(-32004, "Workflow ledger repository is not open.", new { workspaceRequired = false, ledgerAvailable = false });
        }

        return _workspaceServices.WorkflowLedger;
    }

    private static WorkflowRun GetRequiredLedgerRun(IWorkflowLedgerRepository ledger, JsonElement? parameters)
    {
        var runId = GetRequiredStringParam(parameters, "runId");
        var run = ledger.GetRun(runId);
        if (run is not null)
        {
            return run;
        }

        throw InvalidParams($"Workflow run '{runId}' was not found.", new
        {
            runId
        });
    }

    /// <summary>
    /// Run metadata is stored as JSON text. It is passed through ParseOptionalJson so valid JSON is
    /// sent as a structured value rather than an escaped string.
    /// </summary>
    private static RemoteOpsLedgerRunSummary CreateLedgerRunSummary(WorkflowRun run)
    {
        return new RemoteOpsLedgerRunSummary(
            run.Id,
            run.WorkflowName,
            run.Status,
            run.Source,
            run.StartedAt,
            run.FinishedAt,
            run.LastError,
            ParseOptionalJson(run.MetadataJson));
    }

    private static RemoteOpsLedgerItemSummary CreateLedgerItemSummary(WorkflowItem item)
    {
        return new RemoteOpsLedgerItemSummary(
            item.Id,
            item.WorkflowName,
            item.ItemKey,
            item.ItemType,
            item.RunId,
            item.Stage,
            item.State,
            item.Priority,
            item.AttemptCount,
            item.MaxAttempts,
            item.NextRetryAt,
            item.LeaseOwner,
            item.LeaseExpiresAt,
            item.LastError,
            item.LastErrorType,
            item.CreatedAt,
            item.UpdatedAt,
            ParseOptionalJson(item.MetadataJson));
    }

    private static RemoteOpsLedgerOverviewSummary CreateLedgerOverviewSummary(WorkflowLedgerOverview overview)
    {
        return new RemoteOpsLedgerOverviewSummary(
            overview.TotalRuns,
            overview.TotalItems,
            overview.RunCountsByStatus,
            overview.ItemCountsByState,
            overview.ItemCountsByStage,
            overview.RetryReadyCount,
            overview.ActiveLeaseCount,
            overview.ExpiredLeaseCount,
            overview.AttentionCount);
    }

    private static RemoteOpsLedgerStageStateCount CreateStageStateCount(WorkflowStageStateCount count)
    {
        return new RemoteOpsLedgerStageStateCount(count.Stage, count.State, count.Count, count.ProblemCount);
    }

    private static RemoteOpsLedgerRetentionPreview BuildLedgerRetentionPreview(
        IWorkflowLedgerRepository ledger,
        WorkflowLedgerRetentionOptions options)
    {
        var result = ledger.PreviewRetention(options);
        // The null-forgiving operator relies on GetRequiredRetentionOptions, which always fills
        // WorkflowName from the required "workflow" parameter.
        var workflowName = options.WorkflowName!;
        var previewHash = ComputeLedgerRetentionPreviewHash(workflowName, options, result);
        return new RemoteOpsLedgerRetentionPreview(
            workflowName,
            options.OlderThanUtc,
            options.IncludeStandaloneTerminalItems,
            options.Vacuum,
            result.RunsDeleted,
            result.ItemsDeleted,
            result.EventsDeleted,
            result.ArtifactsDeleted,
            previewHash,
            $"Prune terminal workflow ledger history for '{workflowName}' older than {options.OlderThanUtc:O}.");
    }

    private static WorkflowLedgerRetentionOptions GetRequiredRetentionOptions(JsonElement? parameters)
    {
        var workflowName = GetRequiredStringParam(parameters, "workflow");
        var olderThanText = GetRequiredStringParam(parameters, "olderThanUtc");
        // The flags make a timestamp with no offset count as UTC and convert one with an offset to
        // UTC. For example, a value ending in +02:00 comes back as UTC two hours earlier.
        if (!DateTime.TryParse(olderThanText,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var olderThanUtc))
        {
            throw InvalidParams("Parameter 'olderThanUtc' must be an ISO-8601 timestamp.", new
            {
                parameter = "olderThanUtc"
            });
        }

        return new WorkflowLedgerRetentionOptions
        {
            WorkflowName = workflowName,
            OlderThanUtc = olderThanUtc,
            IncludeStandaloneTerminalItems = GetBoolParam(parameters, "includeStandaloneTerminalItems", defaultValue: false),
            Vacuum = GetBoolParam(parameters, "vacuum", defaultValue: false)
        };
    }

    private static string ComputeLedgerRetentionPreviewHash(
        string workflowName,
        WorkflowLedgerRetentionOptions options,
        WorkflowLedgerRetentionResult result)
    {
        // The hash material holds a version number, the workflow name, the cutoff as UTC ticks,
        // both flags and the four predicted counts. Because ticks are used, two spellings of the
        // same instant give the same hash, while any change to an option or a count changes it.
        var material = JsonSerializer.Serialize(new
        {
            version = 1,
            workflowName,
            olderThanUtcTicks = options.OlderThanUtc.ToUniversalTime().Ticks,
            includeStandaloneTerminalItems = options.IncludeStandaloneTerminalItems,
            vacuum = options.Vacuum,
            runs = result.RunsDeleted,
            items = result.ItemsDeleted,
            events = result.EventsDeleted,
            artifacts = result.ArtifactsDeleted
        });
        // SHA-256 of the UTF-8 JSON, written as 64 lowercase hex characters. The prune compares it
        // to the caller's hash ordinally, so letter case matters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Null, empty or whitespace text gives null, valid JSON gives its root element, and anything
    /// that fails to parse is returned unchanged as the original string. For example, "{\"a\":1}"
    /// becomes a JSON object, while "abc" stays the string "abc".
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
            // The root element is cloned because the document is disposed when this block exits,
            // and an uncloned element would be unusable after that.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    /// <summary>
    /// A linear scan is used so the lookup ignores case whatever comparer the dictionary was built
    /// with. For example, status "Failed" matches a key "failed". The first match in enumeration
    /// order wins, and a missing key yields 0.
    /// </summary>
    private static int CountDictionaryValue(IReadOnlyDictionary<string, int> counts, string key)
    {
        foreach (var pair in counts)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return 0;
    }

    private static bool GetBoolParam(JsonElement? parameters, string name, bool defaultValue)
    {
        return RemoteOpsParameterReader.GetBoolParam(parameters, name, defaultValue);
    }

    private static int GetTakeParam(JsonElement? parameters, int defaultValue, int maxValue)
    {
        return RemoteOpsParameterReader.GetTakeParam(parameters, defaultValue, maxValue);
    }

    private static int GetLedgerSkipParam(JsonElement? parameters)
    {
        // Skip defaults to 0, and the last three arguments are the default, the minimum and the
        // maximum. The range is 0 to MaxLedgerSkip for both run and item paging.
        return GetIntParam(parameters, "skip", 0, 0, MaxLedgerSkip);
    }

    private static int GetIntParam(JsonElement? parameters, string name, int defaultValue, int minValue, int maxValue)
    {
        return RemoteOpsParameterReader.GetIntParam(parameters, name, defaultValue, minValue, maxValue);
    }

    private static string? GetStringParam(JsonElement? parameters, string name)
    {
        return RemoteOpsParameterReader.GetStringParam(parameters, name);
    }

    private static string GetRequiredStringParam(JsonElement? parameters, string name)
    {
        return RemoteOpsParameterReader.GetRequiredStringParam(parameters, name);
    }

    /// <summary>
    /// Each public entry point calls this first with its own allowed names, so a misspelt parameter
    /// fails the request instead of being silently ignored.
    /// </summary>
    private static void RejectUnknownParams(JsonElement? parameters, IReadOnlyCollection<string> allowed)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, allowed);
    }

    private static JsonElement? GetParamsObject(JsonElement? parameters)
    {
        return RemoteOpsParameterReader.GetParamsObject(parameters);
    }

    private static RemoteOpsRpcException InvalidParams(string message, object? data = null)
    {
        return RemoteOpsParameterReader.InvalidParams(message, data);
    }

    /// <summary>
    /// Only the retention prune uses this, when the recomputed preview hash differs from the one
    /// supplied. It carries a different error code from the invalid-params and missing-ledger
    /// errors.
    /// </summary>
    private static RemoteOpsRpcException Conflict(string message, object? data = null)
    {
        return new RemoteOpsRpcException(-32008, message, data);
    }
}
