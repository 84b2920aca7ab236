/*
 * Defines the signed head of a workspace revision and its envelope. Validation rejects unsupported
 * schemas, malformed identities, impossible lifetimes, and aggregate figures inconsistent with the
 * catalog root descriptor. Envelope validation first validates the root, then checks the
 * signature's algorithm, length and key id. Finally, it requires the signature to name the digest
 * of this exact root.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Counts and stored sizes of everything the revision root reaches.</summary>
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
    /// <summary>
    /// Overflow in the sum throws instead of wrapping.
    /// </summary>
    public long StoredBytes => checked(CatalogStoredBytes + ContentPackStoredBytes + StandaloneBlobStoredBytes);
}

/// <summary>The signed head of one workspace revision: its identity, lifetime, catalog root and aggregates.</summary>
public sealed record WorkspaceRevisionRoot(
    string Schema,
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
    public void Validate()
    {
        // Both the schema discriminator and the projection contract id must match exactly; a
        // mismatch in either fails with the schema code.
        if (Schema != WorkspaceRevisionContract.SchemaDiscriminator || ProjectionContractId != WorkspaceRevisionContract.ProjectionContractId)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "The revision root schema is not supported.");
        WorkspaceRevisionText.RequireIdentity(TenantId, WorkspaceRevisionSafetyLimits.MaximumTenantIdUtf8Bytes);
        WorkspaceRevisionText.RequireIdentity(WorkspaceId, WorkspaceRevisionSafetyLimits.MaximumWorkspaceIdUtf8Bytes);
        WorkspaceRevisionText.RequireIdentity(RevisionId, WorkspaceRevisionSafetyLimits.MaximumRevisionIdUtf8Bytes);
        WorkspaceRevisionText.RequireIdentity(ReleaseId, WorkspaceRevisionSafetyLimits.MaximumReleaseIdUtf8Bytes);
        // A default creation time fails, and so does an end time at or before creation; a null
        // NotAfter sets no end.
        if (CreatedAt == default || NotAfter is { } end && end <= CreatedAt)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Schema, "The revision lifetime is invalid.");
        ArgumentNullException.ThrowIfNull(CatalogRoot);
        CatalogRoot.Validate();
        // Only a catalog artifact may head the catalog; a pack or blob root fails.
        if (CatalogRoot.Kind is not (WorkspaceRevisionArtifactKind.CatalogLeaf or WorkspaceRevisionArtifactKind.CatalogIndex))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.ArtifactKind, "The catalog root must be a leaf or an index.");
        // These are plausibility checks only. The file count must equal the root descriptor's
        // count, at least one catalog artifact must exist, and catalog stored bytes must cover at
        // least the root's own stored length. No count or size may be negative. The graph verifier
        // checks the exact totals.
        if (Aggregates is null || Aggregates.LogicalFileCount != CatalogRoot.LogicalFileCount || Aggregates.ExpandedBytes < 0 ||
            Aggregates.CatalogArtifactCount < 1 || Aggregates.CatalogStoredBytes < CatalogRoot.StoredLength || Aggregates.ContentPackCount < 0 ||
            Aggregates.ContentPackStoredBytes < 0 || Aggregates.StandaloneBlobCount < 0 || Aggregates.StandaloneBlobStoredBytes < 0)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.RootAggregate, "The revision root aggregates are invalid.");
    }
}

/// <summary>The signature over a root's signing input; RootSha256 names the canonical root bytes.</summary>
public sealed record WorkspaceRevisionRootSignature(string KeyId, string Algorithm, string RootSha256, byte[] Signature);

/// <summary>A revision root with its signature: the one artifact that cannot name itself by digest.</summary>
public sealed record WorkspaceRevisionRootEnvelope(WorkspaceRevisionRoot Root, WorkspaceRevisionRootSignature Signature)
{
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Root);
        Root.Validate();
        // The signature must use the contract's algorithm and be exactly 64 bytes; a null
        // signature fails with the same code.
        if (Signature is null || Signature.Algorithm != WorkspaceRevisionContract.SignatureAlgorithm || Signature.Signature is not { Length: 64 })
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.SignatureContract, "The root signature does not follow the signature contract.");
        WorkspaceRevisionText.RequireIdentity(Signature.KeyId, WorkspaceRevisionSafetyLimits.MaximumKeyIdUtf8Bytes);
        // The digest is computed from the root's values, so an envelope that pairs a well-formed
        // signature with a different root fails here.
        if (WorkspaceRevisionHash.RequireSha256(Signature.RootSha256) != WorkspaceRevisionCanonical.ComputeRootSha256(Root))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Digest, "The signature names another root.");
    }
}
