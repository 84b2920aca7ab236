/*
 * Builds a read-only snapshot of the open workspace's Workflow Map, joining map and operations
 * manifests with the live workflow folders, queues, worker pools and workflow ledger. GetState
 * loads everything once, resolves each system's module groups first, then builds its pipelines
 * against those groups, and finally indexes each existing operation to the first pipeline that
 * references it. Every Build helper appends warnings to one issues list that GetState owns. That
 * list is read back when operation contexts are assembled. Failures from the workspace, queue,
 * worker and ledger sources are caught and turn into empty lists, zero counts or an error message,
 * so a snapshot is still returned.
 */
using Talletix.Data;
using Talletix.Scripting;
using System.Text.RegularExpressions;
using Talletix.Semantics.Processes;
using WorkflowMapIssueSeverity = Talletix.Semantics.Processes.WorkflowMapIssueSeverity;

namespace Talletix.Services;

public sealed class WorkflowMapService(
    WorkspaceServiceManager workspaceServices,
    IQueueWorkerService workerService,
    WorkflowMapManifestRepository? mapRepository = null,
    WorkflowOperationsManifestRepository? operationsRepository = null) :
    IWorkflowMapService
{
    /// <summary>
    /// Caps how many matched workflow names go into a sample list, for both module groups and
    /// operation contexts; the full list and a has-more flag are kept alongside it.
    /// </summary>
    public const int ModuleSampleLimit = 25;
    private readonly WorkspaceServiceManager _workspaceServices = workspaceServices;
    private readonly IQueueWorkerService _workerService = workerService;
    /// <summary>
    /// When no repository is passed in, a default instance is created, so callers may supply only
    /// the workspace and worker services.
    /// </summary>
    private readonly WorkflowMapManifestRepository _mapRepository = mapRepository ?? new WorkflowMapManifestRepository();
    private readonly WorkflowOperationsManifestRepository _operationsRepository = operationsRepository ?? new WorkflowOperationsManifestRepository();

    /// <summary>
    /// Returns a not-open state when there is no workspace; otherwise it returns a loaded state
    /// whose message explains a missing manifest or a manifest that yields no systems.
    /// </summary>
    public WorkflowMapState GetState()
    {
        var workspace = _workspaceServices.CurrentWorkspace;
        // The empty context dictionary is still case-insensitive, so callers see the same lookup
        // rules as in the loaded state.
        if (workspace == null)
            return new WorkflowMapState(
                false,
                null,
                null,
                null,
                null,
                false,
                [],
                [],
                new Dictionary<string, WorkflowOperationMapContext>(StringComparer.OrdinalIgnoreCase),
                "No workspace is open.");

        var mapLoad = _mapRepository.Load(workspace);
        var operationsLoad = _operationsRepository.Load(workspace);
        // The ordered list drives module matching and sample order, while the case-insensitive set
        // gives fast existence checks for explicit names.
        var workflowNameList = GetWorkflowNames(workspace);
        var workflowNames = workflowNameList.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Operations with a blank id are dropped, so they can never be linked from a pipeline.
        var operationDefinitions = operationsLoad.Operations
            .Where(operation => !string.IsNullOrWhiteSpace(operation.Id))
            .ToDictionary(operation => operation.Id, StringComparer.OrdinalIgnoreCase);
        var queueNames = GetQueueNames();
        var workerDefinitions = GetWorkerDefinitions();
        var workerStatuses = GetWorkerStatuses();
        // Worker queue names are the union of configured pools and running statuses, so a pattern
        // can match a queue that has only a definition or only a live status.
        var knownWorkerQueues = workerDefinitions.Select(definition => definition.Queue)
            .Concat(workerStatuses.Select(status => status.Queue))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Starts from the manifest's own load issues; the Build helpers below add to this same
        // list as they validate references.
        var issues = mapLoad.Issues.ToList();
        var systems = new List<WorkflowMapSystemState>();
        var operationContexts = new Dictionary<string, WorkflowOperationMapContext>(StringComparer.OrdinalIgnoreCase);

        foreach (var system in mapLoad.Systems)
        {
            // Module groups are built before pipelines because pipelines resolve their module ids
            // through moduleGroupsById.
            var moduleGroups = system.ModuleGroups
                .Select(group => BuildModuleGroupState(system.Id, group, workflowNameList, workflowNames, issues))
                .ToList();
            var moduleGroupsById = moduleGroups.ToDictionary(group => group.Id, StringComparer.OrdinalIgnoreCase);
            var pipelines = system.Pipelines
                .Select(pipeline => BuildPipelineState(
                    system,
                    pipeline,
                    moduleGroupsById,
                    workflowNames,
                    operationDefinitions,
                    queueNames,
                    knownWorkerQueues,
                    workerDefinitions,
                    workerStatuses,
                    issues))
                .ToList();

            var systemState = new WorkflowMapSystemState(
                system.Id,
                system.Title,
                system.Description,
                pipelines,
                moduleGroups);
            systems.Add(systemState);

            // Each operation id is mapped once; if several pipelines reference the same operation,
            // the first pipeline in manifest order wins and later ones are skipped.
            foreach (var pipeline in pipelines)
            {
                foreach (var operation in pipeline.Operations.Where(operation => operation.Exists))
                {
                    if (operationContexts.ContainsKey(operation.OperationId))
                        continue;

                    // The context's workflow set is the case-insensitive union of all module
                    // groups attached to this pipeline, sorted by name.
                    var matchedWorkflows = pipeline.ModuleGroups
                        .SelectMany(group => group.MatchedWorkflowNames)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var sample = matchedWorkflows.Take(ModuleSampleLimit).ToList();
                    // The definition is looked up again for the raw handoffs, queue patterns and
                    // worker patterns, which the context keeps in their unexpanded manifest form.
                    var pipelineDefinition = system.Pipelines.First(definition => definition.Id == pipeline.Id);
                    // Keeps issues for this system that are system-wide or tied to this pipeline,
                    // and that are operation-wide or tied to this operation; module-group warnings
                    // carry no pipeline id, so they are included.
                    var relatedIssues = issues
                        .Where(issue =>
                            string.Equals(issue.SystemId, system.Id, StringComparison.OrdinalIgnoreCase) &&
                            (issue.PipelineId == null || string.Equals(issue.PipelineId, pipeline.Id, StringComparison.OrdinalIgnoreCase)) &&
                            (issue.OperationId == null || string.Equals(issue.OperationId, operation.OperationId, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    operationContexts[operation.OperationId] = new WorkflowOperationMapContext(
                        system.Id,
                        system.Title,
                        pipeline.Id,
                        pipeline.Title,
                        pipeline.WorkflowName,
                        pipeline.LedgerWorkflowName,
                        pipeline.ModuleGroups,
                        matchedWorkflows.Count,
                        matchedWorkflows,
                        sample,
                        matchedWorkflows.Count > sample.Count,
                        pipelineDefinition.Handoffs,
                        pipelineDefinition.Queues,
                        pipelineDefinition.Workers,
                        relatedIssues);
                }
            }
        }

        // A missing manifest takes precedence over an empty system list; when systems exist, the
        // message is null.
        var message = !mapLoad.Exists
            ? "No Workflow Map manifest found in this workspace."
            : systems.Count == 0
                ? "No valid Workflow Map systems are available."
                : null;

        return new WorkflowMapState(
            true,
            workspace.Name,
            workspace.RootPath,
            _workspaceServices.ActiveWorkflowName,
            mapLoad.ManifestPath,
            mapLoad.Exists,
            systems,
            issues,
            operationContexts,
            message);
    }

    /// <summary>
    /// Resolves one pipeline definition into display state, adding a warning for each missing
    /// workflow or unresolved reference.
    /// </summary>
    private WorkflowMapPipelineState BuildPipelineState(
        WorkflowMapSystemDefinition system,
        WorkflowMapPipelineDefinition pipeline,
        IReadOnlyDictionary<string, WorkflowMapModuleGroupState> moduleGroupsById,
        IReadOnlySet<string> workflowNames,
        IReadOnlyDictionary<string, WorkflowOperationDefinition> operationsById,
        IReadOnlyList<string> queueNames,
        IReadOnlyList<string> knownWorkerQueues,
        IReadOnlyList<WorkerPoolDefinition> workerDefinitions,
        IReadOnlyList<WorkerPoolStatus> workerStatuses,
        List<WorkflowMapIssue> issues)
    {
        // A null workflow name is neither reported nor counted as existing; only a named workflow
        // that is absent from the workspace produces a warning.
        var workflowNameExists = pipeline.WorkflowName != null && workflowNames.Contains(pipeline.WorkflowName);
        if (pipeline.WorkflowName != null && !workflowNameExists)
            issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Pipeline workflow '{pipeline.WorkflowName}' is not present in the workspace.", system.Id, pipeline.Id));

        var ledgerWorkflowExists = pipeline.LedgerWorkflowName != null && workflowNames.Contains(pipeline.LedgerWorkflowName);
        if (pipeline.LedgerWorkflowName != null && !ledgerWorkflowExists)
            issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Ledger workflow '{pipeline.LedgerWorkflowName}' is not present in the workspace.", system.Id, pipeline.Id));

        var operationLinks = BuildOperationLinks(system.Id, pipeline.Id, pipeline.Operations, operationsById, issues);
        var moduleGroups = BuildPipelineModuleGroups(system.Id, pipeline.Id, pipeline.Modules, moduleGroupsById, issues);
        // Queue and worker entries come from pattern expansion, so one manifest pattern can yield
        // several rows or a single not-found row.
        var queues = BuildQueueStates(pipeline.Queues, queueNames);
        var workers = BuildWorkerStates(pipeline.Workers, knownWorkerQueues, workerDefinitions, workerStatuses);
        var handoffs = pipeline.Handoffs
            .Select(handoff => new WorkflowMapHandoffState(handoff.From, handoff.To, handoff.ViaQueue, handoff.Description))
            .ToList();
        // Ledger data comes from the ledger workflow when one is set, else from the pipeline's
        // main workflow; when both are null, BuildLedgerSummary returns null.
        var ledger = BuildLedgerSummary(pipeline.LedgerWorkflowName ?? pipeline.WorkflowName);

        return new WorkflowMapPipelineState(
            pipeline.Id,
            pipeline.Title,
            pipeline.WorkflowName,
            workflowNameExists,
            pipeline.LedgerWorkflowName,
            ledgerWorkflowExists,
            operationLinks,
            pipeline.Stages,
            queues,
            workers,
            moduleGroups,
            handoffs,
            ledger);
    }

    /// <summary>
    /// Ids are deduplicated case-insensitively, so a repeated reference gives one link and at most
    /// one warning.
    /// </summary>
    private IReadOnlyList<WorkflowMapOperationLinkState> BuildOperationLinks(
        string systemId,
        string pipelineId,
        IEnumerable<string> operationIds,
        IReadOnlyDictionary<string, WorkflowOperationDefinition> operationsById,
        List<WorkflowMapIssue> issues)
    {
        var links = new List<WorkflowMapOperationLinkState>();
        foreach (var operationId in operationIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (operationsById.TryGetValue(operationId, out var operation))
            {
                links.Add(new WorkflowMapOperationLinkState(operationId, true, operation.Title, operation.WorkflowName));
            }
            else
            {
                // An unknown operation still gets a link with Exists false and no title or
                // workflow, so the pipeline shows the broken reference instead of dropping it.
                issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Pipeline references operation '{operationId}', but no workflow operation with that id is loaded.", systemId, pipelineId, null, operationId));
                links.Add(new WorkflowMapOperationLinkState(operationId, false, null, null));
            }
        }

        return links;
    }

    /// <summary>
    /// Returns the already-built group states in the order the pipeline lists them, skipping and
    /// reporting ids this system does not define.
    /// </summary>
    private IReadOnlyList<WorkflowMapModuleGroupState> BuildPipelineModuleGroups(
        string systemId,
        string pipelineId,
        IEnumerable<string> moduleGroupIds,
        IReadOnlyDictionary<string, WorkflowMapModuleGroupState> moduleGroupsById,
        List<WorkflowMapIssue> issues)
    {
        var groups = new List<WorkflowMapModuleGroupState>();
        foreach (var moduleGroupId in moduleGroupIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (moduleGroupsById.TryGetValue(moduleGroupId, out var group))
                groups.Add(group);
            else
                issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Pipeline references module group '{moduleGroupId}', but the group is not defined in this system.", systemId, pipelineId, moduleGroupId, null));
        }

        return groups;
    }

    /// <summary>
    /// Only explicit names are checked for existence; patterns and exclusions are never reported as
    /// missing.
    /// </summary>
    private WorkflowMapModuleGroupState BuildModuleGroupState(
        string systemId,
        WorkflowMapModuleGroupDefinition group,
        IReadOnlyList<string> workflowNamesInWorkspace,
        IReadOnlySet<string> workflowNames,
        List<WorkflowMapIssue> issues)
    {
        foreach (var workflowName in group.WorkflowNames)
        {
            if (!workflowNames.Contains(workflowName))
                issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Module group references workflow '{workflowName}', but it is not present in the workspace.", systemId, null, group.Id));
        }

        // A workspace workflow is included if it is named explicitly or matches any pattern, and
        // exclusions are applied last. For example, names orders-a, orders-b and billing with
        // pattern orders-* and exclusion orders-b give just orders-a.
        var matchedWorkflows = workflowNamesInWorkspace
            .Where(workflowName =>
                group.WorkflowNames.Contains(workflowName, StringComparer.OrdinalIgnoreCase) ||
                group.WorkflowNamePatterns.Any(pattern => IsPatternMatch(pattern, workflowName)))
            .Where(workflowName => !group.ExcludeWorkflowNames.Contains(workflowName, StringComparer.OrdinalIgnoreCase))
            .OrderBy(workflowName => workflowName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty match is reported as a warning, but the group is still returned with a zero
        // count.
        if (matchedWorkflows.Count == 0)
            issues.Add(new WorkflowMapIssue(WorkflowMapIssueSeverity.Warning, $"Module group '{group.Id}' does not currently match any workflow folders.", systemId, null, group.Id));

        // With 30 matches, the sample holds the first 25 in name order and the has-more flag is
        // true; with 25 or fewer, it is false.
        var sample = matchedWorkflows.Take(ModuleSampleLimit).ToList();
        return new WorkflowMapModuleGroupState(
            group.Id,
            group.Title,
            group.Role,
            group.Description,
            group.WorkflowNames,
            group.WorkflowNamePatterns,
            group.ExcludeWorkflowNames,
            matchedWorkflows.Count,
            matchedWorkflows,
            sample,
            matchedWorkflows.Count > sample.Count);
    }

    /// <summary>
    /// When the queue repository is absent, every expanded entry is shown as not existing with zero
    /// counts.
    /// </summary>
    private IReadOnlyList<WorkflowMapQueueState> BuildQueueStates(IEnumerable<string> patterns, IReadOnlyList<string> queueNames)
    {
        var repository = _workspaceServices.Queue;
        var states = new List<WorkflowMapQueueState>();
        foreach (var expanded in ExpandPatterns(patterns, queueNames))
        {
            if (!expanded.Exists || repository == null)
            {
                states.Add(new WorkflowMapQueueState(expanded.Pattern, expanded.Name, false, 0, 0, 0, 0));
                continue;
            }

            // If counting fails, the queue still reports Exists true, because its name was found,
            // with all counts set to zero.
            try
            {
                var counts = repository.CountByState(expanded.Name);
                states.Add(new WorkflowMapQueueState(
                    expanded.Pattern,
                    expanded.Name,
                    true,
                    GetCount(counts, "Pending"),
                    GetCheckedOutCount(counts),
                    GetCount(counts, "Completed"),
                    GetCount(counts, "DeadLetter")));
            }
            catch
            {
                states.Add(new WorkflowMapQueueState(expanded.Pattern, expanded.Name, true, 0, 0, 0, 0));
            }
        }

        // Found queues are listed before unmatched patterns, each set sorted by name.
        return states.OrderBy(item => item.Exists ? 0 : 1).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Every expanded worker queue gets a row even with no definition or status; runtime numbers
    /// then default to zero and the state to null.
    /// </summary>
    private IReadOnlyList<WorkflowMapWorkerState> BuildWorkerStates(
        IEnumerable<string> patterns,
        IReadOnlyList<string> knownWorkerQueues,
        IReadOnlyList<WorkerPoolDefinition> definitions,
        IReadOnlyList<WorkerPoolStatus> statuses)
    {
        var workers = new List<WorkflowMapWorkerState>();
        foreach (var expanded in ExpandPatterns(patterns, knownWorkerQueues))
        {
            var definition = definitions.FirstOrDefault(item => string.Equals(item.Queue, expanded.Name, StringComparison.OrdinalIgnoreCase));
            var status = statuses.FirstOrDefault(item => string.Equals(item.Queue, expanded.Name, StringComparison.OrdinalIgnoreCase));
            // The script comes from the pool definition first and falls back to the live status.
            workers.Add(new WorkflowMapWorkerState(
                expanded.Pattern,
                expanded.Name,
                expanded.Exists,
                definition?.Script ?? status?.Script,
                status?.ActiveWorkers ?? 0,
                status?.Remaining ?? 0,
                status?.Failed ?? 0,
                status?.ActiveRunOneCount ?? 0)
            {
                InFlightItems = status?.InFlightItems ?? 0,
                RuntimeState = status?.State
            });
        }

        return workers.OrderBy(item => item.Exists ? 0 : 1).ThenBy(item => item.Queue, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Summarises the most recent run plus ledger-wide totals for one workflow, or returns null
    /// when there is no ledger or no workflow name.
    /// </summary>
    private WorkflowMapLedgerSummary? BuildLedgerSummary(string? workflowName)
    {
        var ledger = _workspaceServices.WorkflowLedger;
        if (ledger == null || string.IsNullOrWhiteSpace(workflowName))
            return null;

        try
        {
            // A workflow with no runs leaves the run id null, so the overview query is not
            // narrowed to a run.
            var latestRun = ledger.ListRuns(workflowName, take: 1).FirstOrDefault();
            var overview = ledger.GetOverview(new WorkflowLedgerOverviewQuery
            {
                WorkflowName = workflowName,
                RunId = latestRun?.Id,
                AttentionTake = 0
            });

            return new WorkflowMapLedgerSummary(
                workflowName,
                latestRun?.Id,
                latestRun?.Status,
                overview.TotalRuns,
                overview.TotalItems,
                overview.RetryReadyCount,
                overview.ActiveLeaseCount,
                overview.ExpiredLeaseCount,
                overview.AttentionCount);
        }
        catch (Exception ex)
        {
            // On failure, the summary keeps the workflow name, sets every count to zero and
            // carries the exception message for display.
            return new WorkflowMapLedgerSummary(workflowName, null, null, 0, 0, 0, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Any failure while listing workflow folders is treated as an empty workspace, which turns
    /// every explicit module or pipeline workflow into a missing-workflow warning.
    /// </summary>
    private static IReadOnlyList<string> GetWorkflowNames(Workspace workspace)
    {
        try
        {
            return workspace.GetWorkflowNames();
        }
        catch
        {
            return [];
        }
    }

    private IReadOnlyList<string> GetQueueNames()
    {
        try
        {
            // Blank names are removed and the rest are deduplicated and sorted case-insensitively;
            // a missing repository yields an empty list.
            return _workspaceServices.Queue?.GetQueueNames()
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    private IReadOnlyList<WorkerPoolDefinition> GetWorkerDefinitions()
    {
        try
        {
            return _workerService.Definitions ?? [];
        }
        catch
        {
            return [];
        }
    }

    private IReadOnlyList<WorkerPoolStatus> GetWorkerStatuses()
    {
        try
        {
            return _workerService.GetStatus(includeQueueCounts: true) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Turns manifest patterns into rows: each matching known name gives one row with Exists true,
    /// and a pattern matching nothing gives one row whose name is the pattern itself with Exists
    /// false. A name matched by two patterns is emitted once, under the first pattern.
    /// </summary>
    private static IEnumerable<(string Pattern, string Name, bool Exists)> ExpandPatterns(
        IEnumerable<string> patterns,
        IReadOnlyList<string> knownNames)
    {
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in patterns)
        {
            var matches = knownNames
                .Where(name => IsPatternMatch(pattern, name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (matches.Count == 0)
            {
                // The prefix keeps not-found keys apart from real names in the shared emitted set,
                // and a repeated unmatched pattern is yielded only once.
                var missingKey = $"missing:{pattern}";
                if (emitted.Add(missingKey))
                    yield return (pattern, pattern, false);
                continue;
            }

            foreach (var match in matches)
            {
                if (emitted.Add(match))
                    yield return (pattern, match, true);
            }
        }
    }

    /// <summary>
    /// Matching is case-insensitive; without a star only exact equality counts, and each star
    /// matches any run of characters, including an empty one.
    /// </summary>
    private static bool IsPatternMatch(string pattern, string value)
    {
        if (string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!pattern.Contains('*'))
            return false;

        // Escaping first makes every other character literal, then the escaped star becomes .* and
        // the match is anchored. For example, orders-* gives ^orders-.*$, which matches
        // ORDERS-east but not my-orders-east.
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Tries an exact key lookup first, then a case-insensitive scan; when no key matches, the
    /// default pair's value gives 0.
    /// </summary>
    private static int GetCount(IReadOnlyDictionary<string, int> counts, string key)
    {
        if (counts.TryGetValue(key, out var value))
            return value;
        return counts.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// Sums every state key that contains both checked and out, ignoring case, so CheckedOut with 4
    /// and Checked_Out with 1 give 5.
    /// </summary>
    private static int GetCheckedOutCount(IReadOnlyDictionary<string, int> counts)
    {
        return counts
            .Where(pair => pair.Key.Contains("checked", StringComparison.OrdinalIgnoreCase) &&
                pair.Key.Contains("out", StringComparison.OrdinalIgnoreCase))
            .Sum(pair => pair.Value);
    }
}
