namespace Talletix.Enterprise.Bundles;

using Talletix.Semantics.Bundles;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// What one signed revision authoritatively declares: its extractor catalogue, pipeline preflight
/// snapshots, linked-certification plans and discovery stages, each list in ascending id order.
/// </summary>
public sealed record WorkspaceRevisionAuthoritativeProjections(
    IReadOnlyList<ExtractorCatalogEntry> Extractors,
    IReadOnlyList<WorkspaceRevisionPipelinePreflightSnapshot> PipelinePreflights,
    IReadOnlyList<ExtractorLinkedCertificationPlanningRevisionRecord> LinkedCertificationPlans)
{
    public IReadOnlyList<WorkspaceDiscoveryRevisionStageRecord> DiscoveryStages { get; set; } = [];

    /// <summary>
    /// Ids are unique within each list and the per-revision caps hold; linked plans and discovery
    /// stages name extractors of this catalogue, and every discovery stage belongs to the revision.
    /// </summary>
    public void Validate(WorkspaceRevisionKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        HashSet<string> extractors = Extractors.Select(static entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        if (extractors.Count != Extractors.Count || Extractors.Count > ExtractorCatalogSnapshotShardLimits.MaximumEntriesPerRevision
            || PipelinePreflights.Select(static snapshot => snapshot.PipelineId).Distinct(StringComparer.Ordinal).Count() != PipelinePreflights.Count
            || PipelinePreflights.Count > PipelinePreflightSnapshotShardLimits.MaximumSnapshotsPerRevision
            || LinkedCertificationPlans.Select(static plan => plan.ParentExtractorId).Distinct(StringComparer.Ordinal).Count() != LinkedCertificationPlans.Count
            || LinkedCertificationPlans.Count > ExtractorLinkedCertificationPlanningSnapshotShardLimits.MaximumSnapshotsPerRevision
            || LinkedCertificationPlans.Any(plan => !extractors.Contains(plan.ParentExtractorId)))
            throw Failure("The authoritative extractor, pipeline or linked-certification projections are inconsistent.");
        if (DiscoveryStages.Count > WorkspaceDiscoveryRevisionStageContract.MaximumStages
            || DiscoveryStages.Select(static record => record.Stage.Definition.CatalogEntry.Id).Distinct(StringComparer.Ordinal).Count() != DiscoveryStages.Count
            || DiscoveryStages.Any(record => record.Stage.Revision.Normalize() != key || !extractors.Contains(record.Stage.Definition.CatalogEntry.Id)))
            throw Failure("The authoritative discovery stages are inconsistent with the revision.");
    }

    private static WorkspaceRevisionContractException Failure(string message) => new(WorkspaceRevisionFailureCodes.ArtifactReference, message);
}
