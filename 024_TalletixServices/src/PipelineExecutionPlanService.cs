using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.Services;

/// <summary>
/// Builds a pipeline's execution plan from its preflight: the mappers it runs, the provenance each
/// extractor stage must carry, the extractors' certification health when asked, how a failed run is
/// recovered and what blocks it.
/// </summary>
public sealed class PipelineExecutionPlanService : IPipelineExecutionPlanService
{
    private readonly IPipelinePreflightService _preflight;
    private readonly IExtractorCertificationHealthService? _health;

    public PipelineExecutionPlanService(IPipelinePreflightService preflight, IExtractorCertificationHealthService? health = null)
    {
        _preflight = preflight;
        _health = health;
    }

    public PipelineExecutionPlan CreatePlan(PipelineExecutionPlanRequest request)
    {
        // Preflight runs even when the id is missing, using an empty id, so the report always
        // comes from the preflight service. The missing-id blocker is added to it afterwards.
        var report = _preflight.Preflight(request.PipelineId ?? string.Empty);
        var blockers = report.Blockers.ToList();
        var warnings = report.Warnings.ToList();
        if (string.IsNullOrWhiteSpace(request.PipelineId)) blockers.Add("A pipeline id is required.");
        // The "is <= 0" pattern never matches null, so a limit left unset passes these checks.
        if (request.MaxItems is <= 0) blockers.Add("maxItems must be positive.");
        if (request.MaxConcurrency is <= 0) blockers.Add("maxConcurrency must be positive.");
        if (request.StopAfterFailures is < 0) blockers.Add("stopAfterFailures must not be negative.");
        // Asking for health without a health service only adds a warning. It never blocks the
        // plan.
        if (request.IncludeHealth && _health is null) warnings.Add("Extractor health is not part of this plan.");

        // Without stage details, the mappers, the provenance and the returned preflight stages are
        // all empty.
        var stages = request.IncludeStageDetails ? report.Stages : [];
        var mappers = stages.Where(stage => stage.Mapper is not null)
            .Select(stage => new PipelineExecutionPlanMapper(stage.Mapper!.Id, stage.Mapper.Mode, stage.Mapper.RuleCount,
                stage.Mapper.SupportedRuleCount, stage.Mapper.UnsupportedRuleCount, stage.Mapper.RequiredFields))
            .ToArray();
        var provenance = stages.Where(stage => stage.Kind == "extractor")
            .Select(stage => new PipelineExecutionPlanProvenanceRequirement(stage.StageId, ["pipelineRunId", "pipelineId", "extractorId"],
                $"Items from stage '{stage.StageId}' carry the run, pipeline and extractor they came from."))
            .ToArray();
        // This reads report.Stages, not the filtered stages, so health still covers this
        // pipeline's extractors when stage details are off.
        var extractorIds = report.Stages.Where(stage => stage.Kind == "extractor" && !string.IsNullOrWhiteSpace(stage.ExtractorId))
            .Select(stage => stage.ExtractorId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var health = request.IncludeHealth && _health is not null
            ? _health.ReadCurrentWorkspace().Items.Where(item => extractorIds.Contains(item.Id))
                .Select(item => new PipelineExecutionPlanExtractorHealth(item.Id, item.HealthState, item.LastStatus, item.LastTestedAt, item.LastValidatedAt,
                    item.LastBrokenAt, item.LatestItemCount, item.LatestActionNeeded, item.LatestErrorClass, item.Diagnostics.Count))
                .ToArray()
            : [];
        var recovery = new PipelineExecutionPlanRecoveryModel(
            "item",
            ["item", "stage"],
            ["retry-failed-items", "resume-from-stage"],
            "A failed item is retried alone; a stopped run resumes from the stage it stopped at.");
        // Only blockers stop a plan. Warnings never affect readiness.
        var ready = report.PreflightReady && blockers.Count == 0;
        // With diagnostics included, the report is returned unchanged, including its stages.
        var preflight = request.IncludeDiagnostics ? report : report with { Stages = stages.Select(stage => stage with { Diagnostics = [] }).ToArray() };
        return new PipelineExecutionPlan(
            report.PipelineId,
            DateTimeOffset.UtcNow,
            ready,
            ready ? "ready" : report.Found ? "blocked" : "not-found",
            preflight,
            health,
            mappers,
            provenance,
            recovery,
            blockers,
            warnings);
    }
}
