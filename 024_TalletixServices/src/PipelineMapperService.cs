using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using PipelineMapperReadResult = Talletix.Data.PipelineMapperReadResult;

namespace Talletix.Services;

/// <summary>
/// Projects the mapper stages of the open workspace's pipelines.json into mapper summaries and runs
/// samples through them. A mapper's id is the stage's mapperId, else "pipelineId/stageId".
/// </summary>
public sealed class PipelineMapperService : IPipelineMapperService
{
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly PipelineManifestRepository _repository;

    public PipelineMapperService(WorkspaceServiceManager workspaceServices, PipelineManifestRepository? repository = null)
    {
        _workspaceServices = workspaceServices;
        _repository = repository ?? new PipelineManifestRepository();
    }

    public PipelineMapperReadResult ReadCurrentWorkspace(PipelineMapperReadOptions? options = null)
    {
        // Every public call reloads pipelines.json through Project. Nothing is cached between
        // calls.
        var (load, mappers) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        return new PipelineMapperReadResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            PipelineManifestRepository.RelativePath,
            DateTimeOffset.UtcNow,
            mappers.Count,
            mappers.Count(mapper => mapper.PipelineReady),
            mappers.Select(mapper => mapper.Summary).ToArray(),
            Summary(mappers.SelectMany(mapper => mapper.Summary.Diagnostics).ToArray()));
    }

    /// <summary>
    /// A negative take is treated as 0. The summary still counts every issue, not just the ones
    /// returned.
    /// </summary>
    public PipelineMapperValidationResult ValidateCurrentWorkspace(int take = 1000, PipelineMapperReadOptions? options = null)
    {
        var (load, mappers) = Project(options);
        var workspace = _workspaceServices.CurrentWorkspace;
        var issues = mappers.SelectMany(mapper => mapper.Summary.Diagnostics).ToArray();
        return new PipelineMapperValidationResult(
            workspace?.Name ?? string.Empty,
            workspace?.RootPath ?? string.Empty,
            workspace is not null,
            load.Exists,
            PipelineManifestRepository.RelativePath,
            mappers.Count,
            mappers.Count(mapper => mapper.PipelineReady),
            Summary(issues),
            issues.Take(Math.Max(0, take)).ToArray());
    }

    // Callers take a null summary as "not found".
    public PipelineMapperSummary GetMapper(string id, PipelineMapperReadOptions? options = null)
        => Project(options).Mappers.FirstOrDefault(mapper => string.Equals(mapper.Summary.Id, id, StringComparison.OrdinalIgnoreCase))?.Summary!;

    public PipelineMapperSummary GetMapper(string pipelineId, string stageId, PipelineMapperReadOptions? options = null)
        => Find(pipelineId, stageId, options)?.Summary!;

    public PipelineMapperSummary GetMapper(PipelineRecord pipeline, PipelineStageRecord stage, PipelineMapperReadOptions? options = null)
        => GetMapper(pipeline.Id, stage.Id, options);

    public PipelineMapperSampleTransformResult TransformSample(PipelineMapperSampleTransformRequest request, PipelineMapperSampleTransformOptions? options = null)
    {
        options ??= new PipelineMapperSampleTransformOptions();
        // A pipeline id together with a stage id takes precedence. MapperId is used only when
        // either one is blank.
        var mapper = !string.IsNullOrWhiteSpace(request.PipelineId) && !string.IsNullOrWhiteSpace(request.StageId)
            ? Find(request.PipelineId, request.StageId, null)
            : Project(null).Mappers.FirstOrDefault(item => string.Equals(item.Summary.Id, request.MapperId, StringComparison.OrdinalIgnoreCase));
        // A mapper whose rules failed to normalize is reported the same way as one that does not
        // exist.
        if (mapper?.Definition is null)
        {
            return new PipelineMapperSampleTransformResult(request.MapperId, request.PipelineId, request.StageId, false, 0, 0, null,
                [new PipelineMapperDiagnostic(PipelineDiagnosticSeverity.Error, "Mapper was not found or declares no rules.", request.PipelineId, request.StageId, "mapperId")]);
        }

        // The request can lower the configured limits but never raise them. With a limit of 50, a
        // request for 200 gets 50 and a request for 10 gets 10.
        var maxDiagnostics = Math.Min(request.MaxDiagnostics ?? options.MaxDiagnostics, options.MaxDiagnostics);
        var result = PipelineMapperExecutor.Execute(mapper.Definition, request.Sample, new PipelineMapperExecutionOptions(
            options.MaxSampleBytes,
            options.MaxOutputBytes,
            Math.Min(request.MaxItems ?? options.MaxItems, options.MaxItems),
            maxDiagnostics,
            true));
        // Failures are capped again at the same limit. A negative limit returns none.
        var diagnostics = result.Failures
            .Select(failure => new PipelineMapperDiagnostic(PipelineDiagnosticSeverity.Error, failure, mapper.Summary.PipelineId, mapper.Summary.StageId, "sample"))
            .Take(Math.Max(0, maxDiagnostics))
            .ToArray();
        return new PipelineMapperSampleTransformResult(
            mapper.Summary.Id,
            mapper.Summary.PipelineId,
            mapper.Summary.StageId,
            result.Valid,
            result.InputItemCount,
            result.OutputItemCount,
            request.IncludeOutputSample ? result.Output : null,
            diagnostics);
    }

    /// <summary>
    /// This pairs the published summary with the normalized rules that TransformSample executes.
    /// </summary>
    private sealed record MapperEntry(PipelineMapperSummary Summary, PipelineMapperDefinition? Definition)
    {
        public bool PipelineReady => Summary.PipelineReady;
    }

    private MapperEntry? Find(string pipelineId, string stageId, PipelineMapperReadOptions? options)
        => Project(options).Mappers.FirstOrDefault(mapper =>
            string.Equals(mapper.Summary.PipelineId, pipelineId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(mapper.Summary.StageId, stageId, StringComparison.OrdinalIgnoreCase));

    private (PipelineManifestLoadResult Load, IReadOnlyList<MapperEntry> Mappers) Project(PipelineMapperReadOptions? options)
    {
        options ??= new PipelineMapperReadOptions();
        var load = _repository.Load(_workspaceServices.CurrentWorkspace);
        var mappers = new List<MapperEntry>();
        for (var pipelineIndex = 0; pipelineIndex < load.Pipelines.Count; pipelineIndex++)
        {
            var pipeline = load.Pipelines[pipelineIndex];
            // Raw definitions are matched by the first id match, ignoring case. With duplicate
            // ids, every record reads the first definition's stages.
            var definition = load.Manifest?.Pipelines.FirstOrDefault(item => string.Equals(item.Id, pipeline.Id, StringComparison.OrdinalIgnoreCase));
            for (var stageIndex = 0; stageIndex < pipeline.Stages.Count; stageIndex++)
            {
                var stage = pipeline.Stages[stageIndex];
                // The kind is compared exactly, so a stage kind of "Mapper" is not treated as a
                // mapper.
                if (stage.Kind != "mapper")
                {
                    continue;
                }

                // The raw mapper element comes from the manifest, because the stage record keeps
                // only a mapper id.
                var raw = definition?.Stages?.FirstOrDefault(item => string.Equals(item.Id, stage.Id, StringComparison.OrdinalIgnoreCase))?.Mapper;
                mappers.Add(CreateEntry(pipeline, stage, pipelineIndex, stageIndex, raw, options));
            }
        }

        return (load, mappers);
    }

    private static MapperEntry CreateEntry(PipelineRecord pipeline, PipelineStageRecord stage, int pipelineIndex, int stageIndex, JsonElement? raw, PipelineMapperReadOptions options)
    {
        // The stage's issues are copied so that the normalizer's additions do not change the
        // record's own list.
        var issues = new List<PipelineDiagnostic>(stage.Issues);
        var mapper = PipelineRuleNormalizer.NormalizeMapper(raw, pipeline.Id, pipelineIndex, stage.Id, stageIndex, issues);
        if (mapper is null)
        {
            issues.Add(new PipelineDiagnostic(PipelineDiagnosticSeverity.Error, $"Mapper stage '{stage.Id}' declares no mapper rules.", pipeline.Id, pipelineIndex, stage.Id, stageIndex));
        }

        var rules = (mapper?.Rules ?? [])
            .Select(rule => new PipelineMapperRuleSummary(rule.To, rule.From, rule.Type, rule.Required,
                rule.Issues.All(issue => issue.Severity != PipelineDiagnosticSeverity.Error)))
            .ToArray();
        // The error and warning counts below are taken from this capped list.
        var diagnostics = issues.Distinct()
            .Select(issue => new PipelineMapperDiagnostic(issue.Severity, issue.Message, pipeline.Id, stage.Id, string.IsNullOrEmpty(issue.Field) ? "mapper" : issue.Field))
            .Take(Math.Max(0, options.MaxDiagnosticsPerMapper))
            .ToArray();
        var input = Endpoint(stage.Input, "input");
        var output = Endpoint(stage.Output, "output");
        var errors = diagnostics.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Error);
        var warnings = diagnostics.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Warning);
        // Both endpoints must resolve to a schema. A missing endpoint never counts as
        // schema-valid.
        var contractBacked = input.SchemaValid && output.SchemaValid;
        var supported = rules.Count(rule => rule.Supported);
        // Readiness needs normalized rules, no errors and every rule supported. Maturity ranks
        // pipeline-ready, then contract-backed, then saved-only.
        var ready = errors == 0 && mapper is not null && supported == rules.Length;
        var summary = new PipelineMapperSummary(
            stage.MapperId ?? $"{pipeline.Id}/{stage.Id}",
            pipeline.Id,
            stage.Id,
            stage.Label,
            pipeline.Description ?? string.Empty,
            pipeline.WorkflowName ?? string.Empty,
            pipeline.Status,
            ready ? "pipeline-ready" : contractBacked ? "contract-backed" : "saved-only",
            mapper?.Version ?? 0,
            input,
            output,
            contractBacked,
            ready,
            errors > 0 ? "invalid" : warnings > 0 ? "warning" : "valid",
            rules.Length,
            supported,
            rules.Length - supported,
            rules.Where(rule => rule.Required).Select(rule => rule.To).ToArray(),
            rules,
            errors,
            warnings,
            diagnostics);
        return new MapperEntry(summary, mapper);
    }

    private static ExtractorContractEndpointSummary Endpoint(PipelineStageEndpoint? endpoint, string role)
        => endpoint is null
            ? new ExtractorContractEndpointSummary(null, role, null, null, null, null, [], false)
            : new ExtractorContractEndpointSummary(null, endpoint.Role, endpoint.SchemaPath, endpoint.Type, endpoint.ItemType, endpoint.CollectionType, endpoint.Aliases,
                endpoint.PathIsSafe && (endpoint.Exists || endpoint.HasInlineSchema));

    private static PipelineMapperDiagnosticsSummary Summary(IReadOnlyList<PipelineMapperDiagnostic> issues)
    {
        var errors = issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Error);
        return new PipelineMapperDiagnosticsSummary(errors,
            issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Warning),
            issues.Count(issue => issue.Severity == PipelineDiagnosticSeverity.Info),
            errors > 0);
    }
}
