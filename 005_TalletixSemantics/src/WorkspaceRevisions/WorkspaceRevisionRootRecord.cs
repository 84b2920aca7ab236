using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>The signed identity of one released workspace revision: who owns it, when it holds, and the root of its catalog tree.</summary>
public sealed record WorkspaceRevisionRoot(
    string SchemaDiscriminator,
    string TenantId,
    string WorkspaceId,
    string RevisionId,
    string ReleaseId,
    string ProjectionContractId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? NotAfter,
    WorkspaceRevisionArtifactDescriptor CatalogRoot,
    WorkspaceRevisionAggregateFacts Aggregates)
{
    public WorkspaceRevisionKey Key => new(TenantId, WorkspaceId, RevisionId);

    public void Validate()
    {
        if (SchemaDiscriminator != WorkspaceRevisionContract.SchemaDiscriminator || ProjectionContractId != WorkspaceRevisionContract.ProjectionContractId)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "The revision root schema is not supported.");
        WorkspaceRevisionText.RequireIdentity(TenantId); WorkspaceRevisionText.RequireIdentity(WorkspaceId);
        WorkspaceRevisionText.RequireIdentity(RevisionId); WorkspaceRevisionText.RequireIdentity(ReleaseId);
        if (CatalogRoot is null || Aggregates is null || CatalogRoot.Kind is not (WorkspaceRevisionArtifactKind.CatalogLeaf or WorkspaceRevisionArtifactKind.CatalogIndex))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactReference, "The revision root must reference a catalog.");
        CatalogRoot.Validate(); Aggregates.Validate();
        if (CatalogRoot.LogicalFileCount != Aggregates.LogicalFileCount || NotAfter is { } end && end <= CreatedAt)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.RootAggregate, "The revision root facts disagree.");
    }
}
