using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Everything a signed revision says about its extractors, pipelines, linked certification plans
/// and discovery stages, read from its reserved projection files.
/// </summary>
public sealed record WorkspaceRevisionAuthoritativeProjections(
    IReadOnlyList<ExtractorCatalogEntry> ExtractorCatalog,
    IReadOnlyList<PipelinePreflightSnapshot> PipelinePreflight,
    IReadOnlyList<ExtractorLinkedCertificationPlanningRevisionRecord> LinkedCertificationPlanning)
{
    public IReadOnlyList<WorkspaceDiscoveryRevisionStageRecord> DiscoveryStages { get; set; } = [];

    /// <summary>Ids are unique in each list, counts stay within the revision limits, and every record belongs to key.</summary>
    public void Validate(WorkspaceRevisionKey key)
    {
        if (key is null || ExtractorCatalog is null || PipelinePreflight is null || LinkedCertificationPlanning is null || DiscoveryStages is null ||
            ExtractorCatalog.Count > ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerRevision ||
            PipelinePreflight.Count > PipelinePreflightSnapshotShardLimits.MaximumSnapshotsPerRevision ||
            LinkedCertificationPlanning.Count > ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumSnapshotsPerRevision ||
            DiscoveryStages.Count > WorkspaceDiscoveryRevisionStageContract.MaximumStages ||
            !Unique(ExtractorCatalog.Select(static entry => entry.Id)) || !Unique(PipelinePreflight.Select(static snapshot => snapshot.PipelineId)) ||
            !Unique(LinkedCertificationPlanning.Select(static plan => plan.ParentExtractorId)) ||
            !Unique(DiscoveryStages.Select(static record => record.Stage.Definition.CatalogEntry.Id)) ||
            LinkedCertificationPlanning.Any(plan => plan.Revision.Normalize() != key) ||
            DiscoveryStages.Any(record => record.Stage.Revision != key))
            throw Invalid();
        foreach (var record in DiscoveryStages) record.Validate();
    }

    private static bool Unique(IEnumerable<string> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return ids.All(id => !string.IsNullOrWhiteSpace(id) && seen.Add(id));
    }

    private static WorkspaceRevisionContractException Invalid() =>
        new("workspace-revision-projection-invalid", "The authoritative projections are inconsistent with their revision.");
}
