/*
 * Turns one workflow-map snapshot, an optional paging query and optional pipeline definition facts
 * into a single ProcessProjection. Project first turns map issues and availability gaps into
 * diagnostics. It then walks every pipeline of every system, adding its node, definition facts,
 * work units, ledger hints and handoff edges, and gathers the queues and workers the pipelines
 * name into sorted maps. After the loop it emits the queue and worker nodes with their hints and
 * consume edges, caps nodes and diagnostics, picks the run to report and assembles the result.
 * Every collection is local to the call, and the static helpers build node ids, trim resource
 * names and derive display states.
 */
using System.Text.Json;
using Talletix.Semantics.Workflows;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Processes;

/// <summary>
/// Builds the workspace process view from workflow-map state: one subprocess node per declared
/// pipeline, one node per queue and worker it names, sequence, consume and handoff edges, the
/// operations as paged work units, operator hints and diagnostics. Pipeline definition facts,
/// when given, add the declared stage resources and the definition fingerprint. Pure: it reads
/// only its arguments.
/// </summary>
public sealed class ProcessProjector : IProcessProjector
{
    /// <summary>
    /// Nodes past this count are dropped in the order they were added. Pipeline nodes come first,
    /// then queues, then workers, so worker nodes are the first to go.
    /// </summary>
    public const int MaximumNodes = 2000;
    /// <summary>
    /// The cap counts the summary line. When it is exceeded, the first 199 diagnostics are kept and
    /// one more line reports how many were left out.
    /// </summary>
    public const int MaximumDiagnostics = 200;
    /// <summary>
    /// Upper bound for query.Take. A requested page size is clamped into 1..100.
    /// </summary>
    public const int MaximumTake = 100;

    public ProcessProjection Project(
        WorkflowMapState state,
        ProcessProjectionQuery? query = null,
        ProcessProjectionDefinitionFacts? definitionFacts = null)
    {
        // A null query falls back to a default ProcessProjectionQuery. A null definitionFacts
        // leaves out the catalogue warning, the stage resources and the fingerprint.
        ArgumentNullException.ThrowIfNull(state);
        query ??= new ProcessProjectionQuery();
        var nodes = new List<ProcessNode>();
        var edges = new List<ProcessEdge>();
        var units = new List<ProcessWorkUnit>();
        var actions = new List<ProcessActionHint>();
        var diagnostics = new List<ProcessDiagnostic>();
        var definitions = new List<ProcessNodeDefinition>();
        var facts = new List<ProcessDefinitionFact>();
        // Deduplicates resource references across all pipelines by (kind, role, name) and keeps
        // them ordered. The facts list keeps one entry per owning node or stage instead.
        var references = new SortedSet<(string Kind, string Role, string Name)>();
        // Queues are keyed ordinally by name and workers by pattern. TryAdd keeps the first
        // occurrence, so a queue named by two pipelines shows the first pipeline's counts. The
        // sorted maps make queue and worker nodes come out in ordinal order.
        var queues = new SortedDictionary<string, WorkflowMapQueueState>(StringComparer.Ordinal);
        var workers = new SortedDictionary<string, WorkflowMapWorkerState>(StringComparer.Ordinal);
        // Definition facts are grouped case-insensitively by PipelineId, keeping the first fact of
        // each group, so "Billing" and "billing" collapse to one. The lookup below is
        // case-insensitive as well.
        var pipelineFacts = (definitionFacts?.Pipelines ?? [])
            .GroupBy(static item => item.PipelineId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);
        // True only when facts were passed and the catalogue was readable. Stage resources and the
        // resolved and unresolved counts depend on it.
        bool catalog = definitionFacts?.PipelineCatalogAvailable == true;
        // These count definition lookups that hit or missed the facts and feed the resolution
        // facts of the resource vocabulary.
        int resolved = 0, unresolved = 0;

        // A map issue is attached to a pipeline node only when it names both a system and a
        // pipeline. Otherwise it stays graph-wide, and its severity is the lower-cased enum name.
        foreach (var issue in state.Issues)
            diagnostics.Add(new(issue.Severity.ToString().ToLowerInvariant(), issue.Message,
                issue.SystemId is not null && issue.PipelineId is not null ? PipelineNodeId(issue.SystemId, issue.PipelineId) : null,
                issue.Code, ProcessDiagnosticSources.Definition));
        if (!state.RuntimeAvailable)
            diagnostics.Add(new("warning", "Runtime facts are unavailable; queue, worker and ledger states are not shown.", null, null, ProcessDiagnosticSources.Projection));
        // The catalogue warning is raised only when facts were supplied but unreadable. Passing no
        // facts at all raises nothing.
        if (definitionFacts is not null && !catalog)
            diagnostics.Add(new("warning", "The pipeline catalogue could not be read.", null, ProcessDiagnosticCodes.ResourceFactsUnavailable, ProcessDiagnosticSources.Definition));

        foreach (var system in state.Systems)
        foreach (var pipeline in system.Pipelines)
        {
            // The node id joins system and pipeline ids: system "s1" and pipeline "p1" give
            // "pipeline:s1/p1". Queue nodes and sequence edges refer back to this id.
            string nodeId = PipelineNodeId(system.Id, pipeline.Id);
            // The state is computed once per pipeline and reused for every existing operation's
            // work unit.
            string nodeState = PipelineState(state, pipeline);
            nodes.Add(new(nodeId, ProcessNodeKinds.Subprocess, Title(pipeline.Title, pipeline.Id), nodeState));
            definitions.Add(new(nodeId, new(ProcessResourceDefinitionSources.WorkflowMap, system.Id, pipeline.Id, pipeline.PipelineDefinitionId)));
            // AddReference skips blank names, so a pipeline without a ledger workflow or module
            // groups adds nothing for them.
            AddReference(references, facts, nodeId, ProcessResourceKinds.Workflow, ProcessResourceRoles.ExecutionWorkflow, pipeline.WorkflowName, ProcessResourceDefinitionSources.WorkflowMap);
            AddReference(references, facts, nodeId, ProcessResourceKinds.Workflow, ProcessResourceRoles.LedgerWorkflow, pipeline.LedgerWorkflowName, ProcessResourceDefinitionSources.WorkflowMap);
            foreach (var group in pipeline.DeclaredModuleGroupIds)
                AddReference(references, facts, nodeId, ProcessResourceKinds.ModuleGroup, ProcessResourceRoles.ModuleGroup, group, ProcessResourceDefinitionSources.WorkflowMap);
            foreach (var task in pipeline.HumanTasks)
                AddReference(references, facts, nodeId, ProcessResourceKinds.HumanTask, ProcessResourceRoles.HumanTask, task.Id, ProcessResourceDefinitionSources.WorkflowMap);
            foreach (var operation in pipeline.Operations)
            {
                AddReference(references, facts, nodeId, ProcessResourceKinds.WorkflowOperation, ProcessResourceRoles.Operation, operation.OperationId, ProcessResourceDefinitionSources.WorkflowMap);
                // An operation that does not exist is shown as Unavailable whatever state its
                // pipeline is in.
                units.Add(new(operation.OperationId, nodeId, operation.Exists ? nodeState : ProcessDisplayStates.Unavailable));
            }

            // A ledger read error becomes a warning and suppresses the hint. Otherwise, with
            // runtime facts present, 2 attention items and 3 retry-ready items give "Review 5
            // ledger item(s)".
            if (pipeline.LedgerSummary?.Error is { } error)
                diagnostics.Add(new("warning", $"Ledger facts for workflow '{pipeline.LedgerWorkflowName}' are unavailable: {error}", nodeId, null, ProcessDiagnosticSources.Run));
            else if (state.RuntimeAvailable && pipeline.LedgerSummary is { } ledger && ledger.AttentionCount + ledger.RetryReadyCount > 0)
                actions.Add(new(ProcessActionDestinations.WorkflowOperations,
                    $"Review {ledger.AttentionCount + ledger.RetryReadyCount} ledger item(s) needing attention in '{ledger.WorkflowName}'.", nodeId));

            foreach (var queue in pipeline.Queues)
            {
                // A sequence edge is added for every pipeline that names the queue, even when
                // another pipeline registered it first, so several pipelines can point at one
                // queue node.
                queues.TryAdd(queue.Name, queue);
                edges.Add(new(nodeId, QueueNodeId(queue.Name), ProcessEdgeKinds.Sequence));
            }
            foreach (var worker in pipeline.Workers)
                workers.TryAdd(worker.Pattern, worker);
            foreach (var handoff in pipeline.Handoffs)
            {
                // Only handoffs between two pipelines of the same system become edges; stage-level
                // handoffs stay inside their subprocess node.
                var from = system.Pipelines.FirstOrDefault(item => string.Equals(item.Id, handoff.From, StringComparison.OrdinalIgnoreCase));
                var to = system.Pipelines.FirstOrDefault(item => string.Equals(item.Id, handoff.To, StringComparison.OrdinalIgnoreCase));
                // from != to drops handoffs whose ends match the same pipeline. The edge uses the
                // matched pipelines' own ids, so the casing written in the handoff does not reach
                // node ids.
                if (from is not null && to is not null && from != to)
                    edges.Add(new(PipelineNodeId(system.Id, from.Id), PipelineNodeId(system.Id, to.Id), ProcessEdgeKinds.Handoff));
            }

            // Stage resources need a declared definition id, supplied facts and a readable
            // catalogue. Without all three the loop moves on to the next pipeline.
            if (pipeline.PipelineDefinitionId is not { } definitionId || definitionFacts is null || !catalog) continue;
            AddReference(references, facts, nodeId, ProcessResourceKinds.Pipeline, ProcessResourceRoles.PipelineDefinition, definitionId, ProcessResourceDefinitionSources.WorkflowMap);
            if (!pipelineFacts.TryGetValue(definitionId, out var definition))
            {
                // A miss counts as unresolved either way. With complete facts it is an error, and
                // with incomplete facts it is only a warning, because the definition may simply
                // not have been read.
                unresolved++;
                diagnostics.Add(definitionFacts.PipelineFactsComplete
                    ? new("error", $"Pipeline definition '{definitionId}' is not declared in pipelines.json.", nodeId, ProcessDiagnosticCodes.PipelineDefinitionMissing, ProcessDiagnosticSources.Definition)
                    : new("warning", $"Pipeline definition '{definitionId}' could not be confirmed; the pipeline facts are incomplete.", nodeId, ProcessDiagnosticCodes.ResourceFactsIncomplete, ProcessDiagnosticSources.Definition));
                continue;
            }
            // A definition that is not preflight-ready still counts as resolved and still
            // contributes its stage resources.
            resolved++;
            if (!definition.PreflightReady)
                diagnostics.Add(new("warning", $"Pipeline definition '{definition.PipelineId}' is not preflight-ready ({definition.BlockerCount} blocker(s)).", nodeId, null, ProcessDiagnosticSources.Definition));
            foreach (var stage in definition.Stages)
            {
                // Stage facts are owned by the pipeline node id plus "#" and the stage id, for
                // example "pipeline:s1/p1#extract". No graph node is created for a stage.
                string stageId = nodeId + "#" + stage.StageId;
                string source = ProcessResourceDefinitionSources.PipelinePreflight;
                AddReference(references, facts, stageId, ProcessResourceKinds.Extractor, ProcessResourceRoles.StageExtractor, stage.ExtractorId, source);
                AddReference(references, facts, stageId, ProcessResourceKinds.Destination, ProcessResourceRoles.StageDestination, stage.DestinationId, source);
                AddReference(references, facts, stageId, ProcessResourceKinds.ValidationGate, ProcessResourceRoles.StageValidationGate, stage.ValidationGateId, source);
                AddReference(references, facts, stageId, ProcessResourceKinds.Mapper, ProcessResourceRoles.StageMapper, stage.MapperId, source);
                AddReference(references, facts, stageId, ProcessResourceKinds.Contract, ProcessResourceRoles.StageInputContract, stage.InputContractId, source);
                AddReference(references, facts, stageId, ProcessResourceKinds.Contract, ProcessResourceRoles.StageOutputContract, stage.OutputContractId, source);
            }
        }

        // Queue nodes are emitted only after all pipelines have been walked, so each queue appears
        // once. Hints need runtime facts, since the counts mean nothing without them.
        foreach (var queue in queues.Values)
        {
            nodes.Add(new(QueueNodeId(queue.Name), ProcessNodeKinds.Queue, queue.Name, QueueState(state, queue)));
            if (!state.RuntimeAvailable) continue;
            if (queue.DeadLetterCount > 0)
                actions.Add(new(ProcessActionDestinations.WorkflowRecovery, $"Review {queue.DeadLetterCount} dead-lettered item(s) in '{queue.Name}'.", QueueNodeId(queue.Name)));
            // The start-workers hint fires only when items are pending and no worker on that queue
            // (exact name match) has an active worker or run-one. For example, 4 pending with all
            // such workers idle gives "4 item(s) are waiting".
            if (queue.PendingCount > 0 && !workers.Values.Any(worker => worker.Queue == queue.Name && worker.ActiveWorkers + worker.ActiveRunOneCount > 0))
                actions.Add(new(ProcessActionDestinations.Workers, $"Start workers for '{queue.Name}': {queue.PendingCount} item(s) are waiting.", QueueNodeId(queue.Name)));
        }
        foreach (var worker in workers.Values)
        {
            // The worker node title prefers the script and falls back to the pattern. The id
            // always uses the pattern, which is the worker map key.
            string workerId = "worker:" + worker.Pattern;
            nodes.Add(new(workerId, ProcessNodeKinds.Worker, worker.Script ?? worker.Pattern, WorkerState(state, worker)));
            // A consume edge is drawn only when the worker's queue was named by some pipeline.
            // Otherwise the worker node stays unconnected.
            if (queues.ContainsKey(worker.Queue)) edges.Add(new(QueueNodeId(worker.Queue), workerId, ProcessEdgeKinds.Consumes));
        }

        if (nodes.Count > MaximumNodes)
        {
            // Edges touching a dropped node are removed so no edge dangles. Work units,
            // definitions and facts are not trimmed.
            var kept = nodes.Take(MaximumNodes).Select(static node => node.Id).ToHashSet(StringComparer.Ordinal);
            nodes = nodes.Take(MaximumNodes).ToList();
            edges = edges.Where(edge => kept.Contains(edge.FromId) && kept.Contains(edge.ToId)).ToList();
            diagnostics.Add(new("warning", $"The process graph was cut to {MaximumNodes} nodes.", null, ProcessDiagnosticCodes.GraphTruncated, ProcessDiagnosticSources.Projection));
        }
        // For 250 diagnostics this keeps 199 and adds "51 more diagnostic(s)" (250 - 200 + 1), for
        // 200 in all. The graph-truncation warning added above can itself be among those cut.
        if (diagnostics.Count > MaximumDiagnostics)
            diagnostics = [.. diagnostics.Take(MaximumDiagnostics - 1),
                new("warning", $"{diagnostics.Count - MaximumDiagnostics + 1} more diagnostic(s) were left out.", null, ProcessDiagnosticCodes.DiagnosticsTruncated, ProcessDiagnosticSources.Projection)];

        // The selected run feeds RunId, RunStatus, LiveState and IsLatestRunForWorkflow. A null
        // run makes them unavailable.
        var run = SelectRun(state);
        // Work units are paged after all are built: a negative offset counts as 0, and Offset 10
        // with Take 500 yields units 10 to 109. LiveState is Unavailable without a run status or
        // runtime facts, Live for a running run, and Historical otherwise.
        return new ProcessProjection
        {
            Nodes = nodes,
            Edges = edges.Distinct().ToArray(),
            WorkUnits = units.Skip(Math.Max(0, query.Offset)).Take(Math.Clamp(query.Take, 1, MaximumTake)).ToArray(),
            Queues = queues.Values.Select(static queue => new WorkQueueSummary(queue.Name, queue.PendingCount, queue.CheckedOutCount, queue.CompletedCount, queue.DeadLetterCount)).ToArray(),
            Workers = workers.Values.Select(static worker => new WorkerSummary(worker.Queue, worker.ActiveWorkers, worker.Remaining, worker.Failed)).ToArray(),
            Actions = actions,
            Diagnostics = diagnostics,
            Definitions = definitions,
            DefinitionFacts = facts,
            ResourceVocabulary = ProcessResourceVocabulary.Empty with
            {
                References = references.Select(static item => new ProcessResourceReference { Kind = item.Kind, Role = item.Role, Name = item.Name }).ToArray(),
                Resolution = new ProcessResourceResolutionFacts { Scope = ProcessResourceResolutionScopes.Definition, ResolvedCount = resolved, UnresolvedCount = unresolved }
            },
            RunId = run?.LatestRunId,
            RunStatus = run?.LatestRunStatus ?? ProcessDisplayStates.Unavailable,
            LiveState = run?.LatestRunStatus is null || !state.RuntimeAvailable ? ProcessLiveStates.Unavailable
                : run.LatestRunStatus == WorkflowRunStatuses.Running ? ProcessLiveStates.Live : ProcessLiveStates.Historical,
            IsLatestRunForWorkflow = run?.LatestRunId is not null,
            // Only a complete snapshot from a readable catalogue is fingerprinted; a partial one
            // would name a definition set that does not exist.
            DefinitionFingerprint = definitionFacts is { PipelineCatalogAvailable: true, PipelineFactsComplete: true }
                ? WorkspaceRevisionHash.Sha256(JsonSerializer.SerializeToUtf8Bytes(definitionFacts.Pipelines))
                : null
        };
    }

    private static string PipelineNodeId(string systemId, string pipelineId) => $"pipeline:{systemId}/{pipelineId}";

    private static string QueueNodeId(string name) => "queue:" + name;

    /// <summary>
    /// A blank title falls back to the id, and "  Billing " becomes "Billing".
    /// </summary>
    private static string Title(string? title, string id) => string.IsNullOrWhiteSpace(title) ? id : title.Trim();

    private static void AddReference(SortedSet<(string, string, string)> references, List<ProcessDefinitionFact> facts,
        string id, string kind, string role, string? name, string source)
    {
        // Blank names are ignored and others are trimmed before storing. The same name from
        // several owners gives one reference but one fact per owner.
        if (string.IsNullOrWhiteSpace(name)) return;
        references.Add((kind, role, name.Trim()));
        facts.Add(new(id, role, name.Trim(), source));
    }

    /// <summary>The run of the active workflow's pipeline, else the first pipeline that has one.</summary>
    private static WorkflowMapLedgerSummary? SelectRun(WorkflowMapState state)
    {
        // Only pipelines whose ledger summary has a latest run id and no error are candidates. The
        // active workflow is matched case-insensitively against the execution or ledger workflow
        // name; otherwise the first candidate in system and pipeline order is used, and null
        // results when there is none.
        var summaries = state.Systems.SelectMany(static system => system.Pipelines)
            .Select(static pipeline => (pipeline, summary: pipeline.LedgerSummary))
            .Where(static item => item.summary is { LatestRunId: not null, Error: null })
            .ToArray();
        return summaries.FirstOrDefault(item =>
                string.Equals(item.pipeline.WorkflowName, state.ActiveWorkflowName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.pipeline.LedgerWorkflowName, state.ActiveWorkflowName, StringComparison.OrdinalIgnoreCase)).summary
            ?? summaries.FirstOrDefault().summary;
    }

    /// <summary>
    /// A running ledger run shows as running only while a worker or checked-out item proves work
    /// in progress; otherwise it is waiting. A completed run with dead letters or attention items
    /// completed with exceptions.
    /// </summary>
    private static string PipelineState(WorkflowMapState state, WorkflowMapPipelineState pipeline)
    {
        var ledger = pipeline.LedgerSummary;
        // Missing runtime facts or a ledger read error outrank any run status.
        if (!state.RuntimeAvailable || ledger?.Error is not null) return ProcessDisplayStates.Unavailable;
        // With no run yet, an existing workflow is Ready and a missing one NotStarted. The status
        // match is exact, so any unrecognised status, including one differing only in case, shows
        // Unavailable.
        return ledger?.LatestRunStatus switch
        {
            null => pipeline.WorkflowExists ? ProcessDisplayStates.Ready : ProcessDisplayStates.NotStarted,
            WorkflowRunStatuses.Running => pipeline.Workers.Any(static worker => worker.ActiveWorkers + worker.ActiveRunOneCount > 0) ||
                                           pipeline.Queues.Any(static queue => queue.CheckedOutCount > 0)
                ? ProcessDisplayStates.Running : ProcessDisplayStates.Waiting,
            WorkflowRunStatuses.Completed => ledger.AttentionCount > 0 || pipeline.Queues.Any(static queue => queue.DeadLetterCount > 0)
                ? ProcessDisplayStates.CompletedWithExceptions : ProcessDisplayStates.Completed,
            WorkflowRunStatuses.Failed => ProcessDisplayStates.Failed,
            WorkflowRunStatuses.Cancelled => ProcessDisplayStates.Cancelled,
            _ => ProcessDisplayStates.Unavailable
        };
    }

    /// <summary>
    /// Checks run in precedence order, so a queue with 3 pending and 1 dead letter shows Waiting.
    /// Dead letters only show once nothing is pending or checked out.
    /// </summary>
    private static string QueueState(WorkflowMapState state, WorkflowMapQueueState queue) =>
        !state.RuntimeAvailable || !queue.Exists ? ProcessDisplayStates.Unavailable
        : queue.CheckedOutCount > 0 ? ProcessDisplayStates.Running
        : queue.PendingCount > 0 ? ProcessDisplayStates.Waiting
        : queue.DeadLetterCount > 0 ? ProcessDisplayStates.CompletedWithExceptions
        : queue.CompletedCount > 0 ? ProcessDisplayStates.Completed
        : ProcessDisplayStates.Ready;

    /// <summary>
    /// Activity outranks failures, so a worker with active runs and earlier failures shows Running.
    /// </summary>
    private static string WorkerState(WorkflowMapState state, WorkflowMapWorkerState worker) =>
        !state.RuntimeAvailable || !worker.Exists ? ProcessDisplayStates.Unavailable
        : worker.ActiveWorkers + worker.ActiveRunOneCount > 0 ? ProcessDisplayStates.Running
        : worker.Failed > 0 ? ProcessDisplayStates.Failed
        : ProcessDisplayStates.Ready;
}
