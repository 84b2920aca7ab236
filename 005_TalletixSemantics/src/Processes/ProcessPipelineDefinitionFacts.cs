using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;

namespace Talletix.Semantics.Processes;

/// <summary>One preflighted pipeline as a process definition: whether it is ready, and its stages in declared order.</summary>
public sealed record ProcessPipelineDefinitionFacts(
    string PipelineId,
    string Label,
    bool PreflightReady,
    int BlockerCount,
    IReadOnlyList<ProcessPipelineStageDefinitionFact> Stages);

/// <summary>
/// One pipeline stage's declared resources. Contract ids are qualified as "owner:role", with the
/// owner the extractor or stage the endpoint belongs to.
/// </summary>
public sealed record ProcessPipelineStageDefinitionFact(
    string StageId,
    string Kind,
    string Label,
    string Status,
    string? ExtractorId,
    string? DestinationId,
    string? ValidationGateId,
    string? MapperId,
    string? InputContractId,
    string? OutputContractId);

/// <summary>The facts projected from a set of preflight reports; Complete is false when any report was missing, unfound or over a bound.</summary>
public sealed record ProcessPipelineDefinitionFactsBatch(bool Complete, IReadOnlyList<ProcessPipelineDefinitionFacts> Pipelines);

/// <summary>
/// Turns pipeline preflight reports into bounded process definition facts. It reads only the
/// reports: a pipeline that was not found, or whose ids, labels or kinds break the limits, is left
/// out and the batch marked incomplete rather than shortened silently.
/// </summary>
public static class ProcessPipelineDefinitionFactsProjector
{
    public static ProcessPipelineDefinitionFactsBatch ProjectMany(IEnumerable<PipelinePreflightReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);
        var pipelines = new List<ProcessPipelineDefinitionFacts>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool complete = true;
        int totalStages = 0;
        foreach (var report in reports)
        {
            if (pipelines.Count == ProcessPipelineDefinitionFactsLimits.MaximumPipelines) { complete = false; break; }
            var facts = report is { Found: true, Pipeline: not null } ? Project(report) : null;
            // A repeated id keeps the first report; a second copy adds nothing.
            if (facts is null || totalStages + facts.Stages.Count > ProcessPipelineDefinitionFactsLimits.MaximumTotalStages)
            {
                complete = false;
                continue;
            }
            if (!seen.Add(facts.PipelineId)) continue;
            totalStages += facts.Stages.Count;
            pipelines.Add(facts);
        }
        return new(complete, pipelines.OrderBy(static item => item.PipelineId, StringComparer.Ordinal).ToArray());
    }

    private static ProcessPipelineDefinitionFacts? Project(PipelinePreflightReport report)
    {
        if (!Id(report.PipelineId) || report.Stages.Count > ProcessPipelineDefinitionFactsLimits.MaximumStages) return null;
        var stages = new List<ProcessPipelineStageDefinitionFact>(report.Stages.Count);
        foreach (var stage in report.Stages)
        {
            var fact = new ProcessPipelineStageDefinitionFact(
                stage.StageId,
                stage.Kind,
                string.IsNullOrWhiteSpace(stage.Label) ? stage.StageId : stage.Label.Trim(),
                stage.Status,
                Trim(stage.ExtractorId),
                Trim(stage.DestinationId),
                stage.ValidationGate?.Id,
                stage.Mapper?.Id,
                Contract(stage.InputEndpoint, stage.StageId),
                Contract(stage.OutputEndpoint, stage.StageId));
            if (!Id(fact.StageId) || !Text(fact.Kind, ProcessPipelineDefinitionFactsLimits.MaximumKindLength) ||
                !Text(fact.Label, ProcessPipelineDefinitionFactsLimits.MaximumLabelLength) ||
                !Text(fact.Status, ProcessPipelineDefinitionFactsLimits.MaximumKindLength) ||
                new[] { fact.ExtractorId, fact.DestinationId, fact.ValidationGateId, fact.MapperId }.Any(static id => id is not null && !Id(id)) ||
                new[] { fact.InputContractId, fact.OutputContractId }.Any(static id =>
                    id is not null && !Text(id, ProcessPipelineDefinitionFactsLimits.MaximumContractIdLength)))
                return null;
            stages.Add(fact);
        }
        string label = string.IsNullOrWhiteSpace(report.Pipeline!.Label) ? report.PipelineId : report.Pipeline.Label.Trim();
        return Text(label, ProcessPipelineDefinitionFactsLimits.MaximumLabelLength)
            ? new(report.PipelineId, label, report.PreflightReady, report.Blockers.Count, stages)
            : null;
    }

    private static string? Contract(ExtractorContractEndpointSummary? endpoint, string stageId) =>
        endpoint is null ? null : $"{Trim(endpoint.ExtractorId) ?? "pipeline:" + stageId}:{endpoint.Role}";

    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static bool Id(string? value) => Text(value, ProcessPipelineDefinitionFactsLimits.MaximumIdLength);

    private static bool Text(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value.Trim().Length == value.Length && !value.Any(char.IsControl);
}
