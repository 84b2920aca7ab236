/*
 * Tests ProcessProjector, which combines a workflow map state with pipeline definition facts into
 * nodes, edges, actions, work units, definitions and diagnostics. State builds one system holding
 * one pipeline, one queue and one consuming worker, and lets a test vary the run status, pending
 * count, active workers and definition id. Report builds a preflight report that either finds the
 * crawl pipeline with one extractor stage or lists it as missing.
 * ProcessPipelineDefinitionFactsProjector.ProjectMany turns such reports into a batch. The batch's
 * Complete flag travels through ProcessProjectionDefinitionFacts and decides how a missing
 * definition is diagnosed.
 */
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Processes;
using Xunit;

namespace Talletix.Tests.Semantics;

public class ProcessProjectionTests
{
    private static WorkflowMapState State(string? runStatus, int pending, int activeWorkers, string? definitionId = "crawl")
    {
        // The pipeline links two operations, the second marked false. Its ledger gets run id 7
        // only when a run status is given, so a null status leaves the run without an id.
        var pipeline = new WorkflowMapPipelineState("crawl", "Crawl", "crawl-wf", true, "crawl-wf", true,
            [new WorkflowMapOperationLinkState("op-start", true, "Start", "crawl-wf"), new WorkflowMapOperationLinkState("op-gone", false, "Gone", "crawl-wf")],
            ["fetch"], [new WorkflowMapQueueState("q.pages", "q.pages", true, pending, 0, 3, 1)],
            [new WorkflowMapWorkerState("w.pages", "q.pages", true, "workers/pages.js", activeWorkers, pending, 0, 0)],
            [], [], new WorkflowMapLedgerSummary("crawl-wf", runStatus is null ? null : "7", runStatus, 1, 10, 0, 0, 0, 0))
        { PipelineDefinitionId = definitionId };
        return new WorkflowMapState(true, "ws", "/ws", "crawl-wf", "workflow-map.json", true,
            [new WorkflowMapSystemState("sys", "System", "", [pipeline], [])], [], new Dictionary<string, WorkflowOperationMapContext>(), "");
    }

    private static PipelinePreflightReport Report(string id, bool found)
    {
        var endpoint = new ExtractorContractEndpointSummary("acme.pages", "output", "schemas/out.json", "object", null, null, [], true);
        var stage = new PipelinePreflightStageReport("extract", "extractor", "Extract", "acme.pages", null, "ready", true, true,
            null, null, null, null, endpoint, null, [], [], [], []);
        var record = new PipelineRecord(id, "Crawl", null, "crawl-wf", "active", [], "pipelines.json", "manual", null, null, null, []);
        return new PipelinePreflightReport("ws", "/ws", true, true, "pipelines.json", DateTimeOffset.UnixEpoch, found, id,
            found ? record : null, found, new PipelineDiagnosticsSummary(0, 0, 0, false), found ? [stage] : [], [], [], [], [], [],
            found ? [] : ["missing"], [], []);
    }

    [Fact]
    public void Map_state_and_preflight_facts_project_nodes_edges_hints_and_definitions()
    {
        var batch = ProcessPipelineDefinitionFactsProjector.ProjectMany([Report("crawl", true)]);
        Assert.True(batch.Complete);
        var facts = new ProcessProjectionDefinitionFacts(true, batch.Complete, batch.Pipelines);

        // A running run with five pending messages and no active worker gives the pipeline node
        // the state waiting. It yields a workflow recovery action followed by a workers action.
        var projection = new ProcessProjector().Project(State("running", pending: 5, activeWorkers: 0), new ProcessProjectionQuery(0, 1), facts);

        // Node ids are prefixed by kind, and the pipeline id also carries its system id.
        Assert.Equal(["pipeline:sys/crawl", "queue:q.pages", "worker:w.pages"], projection.Nodes.Select(node => node.Id));
        Assert.Equal("waiting", projection.Nodes[0].State);
        Assert.Contains(new ProcessEdge("queue:q.pages", "worker:w.pages", ProcessEdgeKinds.Consumes), projection.Edges);
        Assert.Equal([ProcessActionDestinations.WorkflowRecovery, ProcessActionDestinations.Workers], projection.Actions.Select(action => action.Kind));
        Assert.Single(projection.WorkUnits);
        Assert.Equal("crawl", projection.Definitions.Single().Source.PipelineDefinitionId);
        Assert.Contains(projection.DefinitionFacts, fact => fact.Role == ProcessResourceRoles.StageExtractor && fact.Name == "acme.pages");
        // The ledger's run id and status pass through, and complete facts with a found definition
        // give a fingerprint and no diagnostics.
        Assert.Equal(("7", "running", ProcessLiveStates.Live), (projection.RunId, projection.RunStatus, projection.LiveState));
        Assert.NotNull(projection.DefinitionFingerprint);
        Assert.Empty(projection.Diagnostics);
    }

    [Fact]
    public void Missing_definitions_are_errors_only_when_the_facts_are_complete()
    {
        var incomplete = ProcessPipelineDefinitionFactsProjector.ProjectMany([Report("crawl", false)]);
        Assert.False(incomplete.Complete);
        var projector = new ProcessProjector();

        // With incomplete facts a missing definition raises only ResourceFactsIncomplete and
        // leaves no fingerprint. A completed run then shows as completed-with-exceptions.
        var partial = projector.Project(State("completed", 0, 0), null, new ProcessProjectionDefinitionFacts(true, false, incomplete.Pipelines));
        Assert.Equal(ProcessDiagnosticCodes.ResourceFactsIncomplete, partial.Diagnostics.Single().Code);
        Assert.Null(partial.DefinitionFingerprint);
        Assert.Equal("completed-with-exceptions", partial.Nodes[0].State);

        // The same missing definition under complete but empty facts becomes an error-severity
        // PipelineDefinitionMissing diagnostic.
        var complete = projector.Project(State("completed", 0, 0), null, new ProcessProjectionDefinitionFacts(true, true, []));
        Assert.Equal(("error", ProcessDiagnosticCodes.PipelineDefinitionMissing), (complete.Diagnostics.Single().Severity, complete.Diagnostics.Single().Code));

        // With no run status, one active worker and unavailable facts, the node shows Ready, the
        // live state is Unavailable and ResourceFactsUnavailable is the only diagnostic.
        var unavailable = projector.Project(State(null, 0, 1), null, ProcessProjectionDefinitionFacts.Unavailable);
        Assert.Equal(ProcessDiagnosticCodes.ResourceFactsUnavailable, unavailable.Diagnostics.Single().Code);
        Assert.Equal((ProcessDisplayStates.Ready, ProcessLiveStates.Unavailable), (unavailable.Nodes[0].State, unavailable.LiveState));
    }
}
