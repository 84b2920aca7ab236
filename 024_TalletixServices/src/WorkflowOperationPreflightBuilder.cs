/*
 * Builds the ordered list of preflight results for one workflow operation by comparing its
 * manifest definition with the workspace, the ledger and the queue and worker states passed in.
 * The operation's preflightChecks list picks which built-in checks run: an empty list or one
 * containing "all" runs every check, otherwise only the named ids run, matched without regard to
 * case. Results follow the fixed order of the checks in Build, not the manifest order. Several
 * checks report Error only when the operation defines an entry script and Warning otherwise. Any
 * unrecognised check ids are appended as warnings at the end.
 */
using System.Linq;
using Talletix.Data;

namespace Talletix.Services;

internal sealed class WorkflowOperationPreflightBuilder
{
    /// <summary>
    /// Ids of the built-in checks. They must match the literal ids passed to
    /// ShouldRunPreflightCheck in Build, or a check added there would also be reported as unknown.
    /// </summary>
    private static readonly string[] BuiltInPreflightCheckIds =
    [
        "workspaceOpen",
        "manifestLoaded",
        "manifestIssues",
        "workflowKnown",
        "activeWorkflowMatches",
        "entryScriptExists",
        "ledgerAvailable",
        "queuesAvailable",
        "workerPoolsKnown",
        "workerConflict",
        "ledgerAttention"
    ];

    /// <summary>
    /// Case-insensitive lookup over the built-in ids, used only to find unknown ids in the manifest
    /// list.
    /// </summary>
    private static readonly HashSet<string> BuiltInPreflightCheckIdSet = new(
        BuiltInPreflightCheckIds,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Source of the active workflow name and the workflow ledger repository read during Build.
    /// </summary>
    private readonly WorkspaceServiceManager _workspaceServices;

    public WorkflowOperationPreflightBuilder(WorkspaceServiceManager workspaceServices)
    {
        _workspaceServices = workspaceServices;
    }

    public IReadOnlyList<WorkflowOperationPreflightCheck> Build(
        Workspace workspace,
        WorkflowOperationsManifestLoadResult manifest,
        WorkflowOperationDefinition operation,
        IReadOnlySet<string> workflowNames,
        IReadOnlyList<WorkflowOperationQueueState> queues,
        IReadOnlyList<WorkflowOperationWorkerState> workers,
        WorkflowOperationLedgerState ledgerState)
    {
        // A null set means every check runs; a set means only the ids it contains run.
        var checks = BuildRequestedPreflightChecks(operation.PreflightChecks);
        var result = new List<WorkflowOperationPreflightCheck>();

        if (ShouldRunPreflightCheck(checks, "workspaceOpen"))
        {
            result.Add(Ok("Workspace open", $"Workspace '{workspace.Name}' is open."));
        }

        if (ShouldRunPreflightCheck(checks, "manifestLoaded"))
        {
            result.Add(manifest.Exists
            ? Ok("Manifest loaded", "Loaded workflows/workflow-operations.json.")
            : Error("Manifest missing", "No workflows/workflow-operations.json file exists in this workspace.", "Create a workflow operations manifest."));
        }

        // Keeps manifest-wide issues (no operation id) and issues for this operation, matching the
        // id without regard to case.
        var issues = manifest.Issues
            .Where(issue => issue.OperationId is null || string.Equals(issue.OperationId, operation.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The check adds a result only when there are issues, so a clean manifest produces no
        // "Manifest issues" entry at all.
        if (ShouldRunPreflightCheck(checks, "manifestIssues") && issues.Count > 0)
        {
            // One Error-severity issue makes the whole combined entry an Error; otherwise it is a
            // Warning.
            var hasError = issues.Any(issue => issue.Severity == WorkflowOperationsManifestIssueSeverity.Error);
            result.Add(new WorkflowOperationPreflightCheck(
                hasError ? WorkflowOperationCheckStatus.Error : WorkflowOperationCheckStatus.Warning,
                "Manifest issues",
                string.Join(" ", issues.Select(issue => issue.Message)),
                "Fix the manifest entry."));
        }

        if (ShouldRunPreflightCheck(checks, "workflowKnown"))
        {
            // An unknown workflow is an Error only when the operation has an entry script.
            // StartOperation treats Error as blocking, while an operation without a script cannot
            // be started anyway.
            result.Add(workflowNames.Contains(operation.WorkflowName)
                ? Ok("Workflow known", $"Workflow '{operation.WorkflowName}' exists in the workspace.")
                : new WorkflowOperationPreflightCheck(
                    string.IsNullOrWhiteSpace(operation.EntryScript)
                        ? WorkflowOperationCheckStatus.Warning
                        : WorkflowOperationCheckStatus.Error,
                    "Workflow not found",
                    $"Workflow '{operation.WorkflowName}' is not listed under workflows/.",
                    "Confirm the manifest workflowName is correct before starting."));
        }

        var activeWorkflowName = _workspaceServices.ActiveWorkflowName;
        // The name comparison ignores case, and a null active name never matches.
        if (ShouldRunPreflightCheck(checks, "activeWorkflowMatches"))
        {
            var activeMatches = string.Equals(activeWorkflowName, operation.WorkflowName, StringComparison.OrdinalIgnoreCase);
            result.Add(activeMatches
                ? Ok("Active workflow matches", $"Active workflow is '{operation.WorkflowName}'.")
                : new WorkflowOperationPreflightCheck(
                    string.IsNullOrWhiteSpace(operation.EntryScript)
                        ? WorkflowOperationCheckStatus.Warning
                        : WorkflowOperationCheckStatus.Error,
                    "Active workflow mismatch",
                    activeWorkflowName is null
                        ? $"No active workflow is selected; operation expects '{operation.WorkflowName}'."
                        : $"Active workflow is '{activeWorkflowName}', operation expects '{operation.WorkflowName}'.",
                    "Switch to the operation workflow before starting."));
        }

        if (ShouldRunPreflightCheck(checks, "entryScriptExists"))
        {
            // The branches are tested in order: missing script, path outside the workspace,
            // unresolved path, then success, so exactly one result is added.
            if (string.IsNullOrWhiteSpace(operation.EntryScript))
            {
                result.Add(Unknown(
                    "No entry script",
                    "This operation does not define an entryScript. It can still provide runbook, map, queue, worker, and ledger context, but the Start Operation action is unavailable.",
                    "Add entryScript only if this operation should be directly startable."));
            }
            else if (!operation.EntryScriptPathIsSafe)
            {
                result.Add(Error("Entry script unsafe", $"Entry script '{operation.EntryScript}' resolves outside the workspace.", "Use a workspace-relative script path."));
            }
            else if (string.IsNullOrWhiteSpace(operation.ResolvedEntryScriptPath))
            {
                result.Add(Error("Entry script missing", $"Entry script '{operation.EntryScript}' was not found in the workspace.", "Create the script or fix the manifest path."));
            }
            else
            {
                result.Add(Ok("Entry script exists", $"Entry script resolves to {workspace.GetRelativePath(operation.ResolvedEntryScriptPath)}."));
            }
        }

        if (ShouldRunPreflightCheck(checks, "ledgerAvailable"))
        {
            // The ledger requirement sets only the severity when the repository is missing: Error
            // if required, Unknown if not.
            if (operation.LedgerRequired)
            {
                result.Add(_workspaceServices.WorkflowLedger is not null
                    ? Ok("Ledger available", "Workflow ledger repository is available.")
                    : Error("Ledger unavailable", "This operation requires the workflow ledger, but the repository is unavailable.", "Reopen the workspace or repair workflow-ledger.db."));
            }
            else
            {
                result.Add(_workspaceServices.WorkflowLedger is not null
                    ? Ok("Ledger available", "Workflow ledger repository is available.")
                    : Unknown("Ledger unavailable", "Workflow ledger repository is unavailable, but this operation does not require it."));
            }
        }

        if (ShouldRunPreflightCheck(checks, "queuesAvailable"))
        {
            // Queue entries with Exists false are patterns that currently have no matches; the Ok
            // message counts every queue entry passed in.
            var missingQueues = queues.Where(queue => !queue.Exists).ToList();
            // An operation that declares no expected queues reports Unknown even when queue
            // entries were passed in.
            if (operation.ExpectedQueues.Count == 0)
            {
                result.Add(Unknown("No expected queues", "This operation does not declare expected queues."));
            }
            else if (missingQueues.Count == 0)
            {
                result.Add(Ok("Expected queues present", $"{queues.Count} expected queue match(es) found."));
            }
            else
            {
                result.Add(Warning("Expected queues missing", $"{missingQueues.Count} expected queue pattern(s) currently have no matches.", "This can be normal before enqueueing work; inspect before starting if unexpected."));
            }
        }

        if (ShouldRunPreflightCheck(checks, "workerPoolsKnown"))
        {
            // Worker pools follow the same three-way rule as queues: none declared, all found, or
            // some missing.
            var missingWorkers = workers.Where(worker => !worker.Exists).ToList();
            if (operation.ExpectedWorkerPools.Count == 0)
            {
                result.Add(Unknown("No expected workers", "This operation does not declare expected worker pools."));
            }
            else if (missingWorkers.Count == 0)
            {
                result.Add(Ok("Expected workers known", $"{workers.Count} expected worker pool match(es) found."));
            }
            else
            {
                result.Add(Warning("Expected workers missing", $"{missingWorkers.Count} expected worker pattern(s) currently have no matches.", "Check queues.json or the active workflow."));
            }
        }

        if (ShouldRunPreflightCheck(checks, "workerConflict"))
        {
            // A pool counts as started if it has any active workers or any active run-one count.
            var startedWorkers = workers.Where(worker => worker.ActiveWorkers > 0 || worker.ActiveRunOneCount > 0).ToList();
            result.Add(startedWorkers.Count == 0
                ? Ok("No worker conflict", "No expected worker pool is currently started.")
                : Warning("Expected workers started", $"{startedWorkers.Count} expected worker pool(s) are already started.", "Avoid starting duplicate work unless this is intentional."));
        }

        if (ShouldRunPreflightCheck(checks, "ledgerAttention"))
        {
            if (ledgerState is not null)
            {
                // The three counters are summed, so expired=2, retry=0 and attention=1 gives 3 and
                // a warning that lists each count.
                var needsAttention = ledgerState.ExpiredLeaseCount + ledgerState.RetryReadyCount + ledgerState.AttentionCount;
                result.Add(needsAttention == 0
                    ? Ok("Ledger attention clear", "No retry-ready items, expired leases, or attention items are reported for the selected ledger scope.")
                    : Warning("Ledger attention present", $"Ledger reports retry-ready={ledgerState.RetryReadyCount}, expired leases={ledgerState.ExpiredLeaseCount}, attention={ledgerState.AttentionCount}.", "Inspect Workflow Ledger Console before starting more work."));
            }
            else
            {
                result.Add(Unknown("Ledger state unknown", "No ledger state could be loaded for this operation."));
            }
        }

        // Unknown ids are reported even when "all" is also requested, because the check filter
        // does not apply here.
        foreach (var unknownCheckId in UnknownPreflightChecks(operation.PreflightChecks))
        {
            result.Add(Warning("Unknown preflight check", $"Manifest preflightChecks contains unknown check '{unknownCheckId}'.", "Remove the unknown check or use a supported built-in preflight check id."));
        }

        return result;
    }

    /// <summary>
    /// Returns null to mean "run every check". For example ["ledgerAvailable", "ALL"] gives null,
    /// while ["LedgerAvailable", "foo", "FOO"] gives a case-insensitive set of two ids, so only the
    /// ledger check runs.
    /// </summary>
    private static IReadOnlySet<string>? BuildRequestedPreflightChecks(IReadOnlyList<string> preflightChecks)
    {
        if (preflightChecks.Count == 0 || preflightChecks.Any(check => string.Equals(check, "all", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return preflightChecks.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool ShouldRunPreflightCheck(IReadOnlySet<string>? requestedChecks, string checkId)
        => requestedChecks is null || requestedChecks.Contains(checkId);

    /// <summary>
    /// "all" is excluded and duplicates differing only in case collapse, so "foo" and "FOO" produce
    /// one warning.
    /// </summary>
    private static IEnumerable<string> UnknownPreflightChecks(IEnumerable<string> preflightChecks)
        => preflightChecks
            .Where(check => !string.Equals(check, "all", StringComparison.OrdinalIgnoreCase))
            .Where(check => !BuiltInPreflightCheckIdSet.Contains(check))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ok results carry no suggested action; the other helpers accept an optional one.
    /// </summary>
    private static WorkflowOperationPreflightCheck Ok(string label, string detail)
        => new(WorkflowOperationCheckStatus.Ok, label, detail);

    private static WorkflowOperationPreflightCheck Warning(string label, string detail, string? suggestedAction = null)
        => new(WorkflowOperationCheckStatus.Warning, label, detail, suggestedAction);

    private static WorkflowOperationPreflightCheck Error(string label, string detail, string? suggestedAction = null)
        => new(WorkflowOperationCheckStatus.Error, label, detail, suggestedAction);

    private static WorkflowOperationPreflightCheck Unknown(string label, string detail, string? suggestedAction = null)
        => new(WorkflowOperationCheckStatus.Unknown, label, detail, suggestedAction);
}
