/*
 * Builds a process projection from the current workflow map state and adds pipeline preflight
 * facts when definitions reference pipelines. It projects once to find the referenced pipeline
 * definition ids, then preflights each distinct id and projects again with the resulting facts.
 * With no preflight service, or when preflight or fact projection throws, it projects again with
 * the Unavailable facts instead.
 */
using System.Collections.Generic;
using System.Linq;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.Processes;

namespace Talletix.Services;

public sealed class ProcessProjectionService : IProcessProjectionService
{
    private readonly IWorkflowMapService _workflowMapService;
    private readonly IProcessProjector _projector;
    private readonly IPipelinePreflightService? _pipelines;

    public ProcessProjectionService(
        IWorkflowMapService workflowMapService,
        IProcessProjector? projector = null,
        IPipelinePreflightService? pipelines = null)
    {
        _workflowMapService = workflowMapService;
        // Falls back to a default ProcessProjector, so _projector is never null.
        _projector = projector ?? new ProcessProjector();
        _pipelines = pipelines;
    }

    public ProcessProjection GetProjection(ProcessProjectionQuery? query = null)
    {
        WorkflowMapState state = _workflowMapService.GetState();
        ProcessProjection baseline = _projector.Project(state, query);
        // Blank ids are dropped and ids differing only in case are preflighted once, e.g.
        // "Billing" and "billing".
        string[] pipelineIds = baseline.Definitions
            .Select(definition => definition.Source.PipelineDefinitionId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .OfType<string>()
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A baseline with no pipeline references is returned unchanged, with no second projection.
        if (pipelineIds.Length == 0)
        {
            return baseline;
        }

        if (_pipelines == null)
        {
            return _projector.Project(state, query, ProcessProjectionDefinitionFacts.Unavailable);
        }

        try
        {
            // Select is lazy, so Preflight runs only when this sequence is enumerated.
            IEnumerable<PipelinePreflightReport> reports = pipelineIds.Select(_pipelines.Preflight);
            ProcessPipelineDefinitionFactsBatch batch = ProcessPipelineDefinitionFactsProjector.ProjectMany(
                reports);
            ProcessProjectionDefinitionFacts facts = new(
                PipelineCatalogAvailable: true,
                PipelineFactsComplete: batch.Complete,
                Pipelines: batch.Pipelines);
            return _projector.Project(state, query, facts);
        }
        catch
        {
            return _projector.Project(state, query, ProcessProjectionDefinitionFacts.Unavailable);
        }
    }
}
