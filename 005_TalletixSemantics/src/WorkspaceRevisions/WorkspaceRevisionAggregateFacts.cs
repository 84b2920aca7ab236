namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Signed totals of one revision: its logical files and expanded bytes, and the count and stored bytes of each artifact kind.</summary>
public sealed record WorkspaceRevisionAggregateFacts(
    long LogicalFileCount,
    long ExpandedBytes,
    long CatalogArtifactCount,
    long CatalogStoredBytes,
    long ContentPackCount,
    long ContentPackStoredBytes,
    long StandaloneBlobCount,
    long StandaloneBlobStoredBytes)
{
    public void Validate()
    {
        if (LogicalFileCount < 0 || ExpandedBytes < 0 || CatalogArtifactCount < 1 || CatalogStoredBytes < 0 || ContentPackCount < 0
            || ContentPackStoredBytes < 0 || StandaloneBlobCount < 0 || StandaloneBlobStoredBytes < 0)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.RootAggregate, "The revision aggregate facts are invalid.");
    }
}
