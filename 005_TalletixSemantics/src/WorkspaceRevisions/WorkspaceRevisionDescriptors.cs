/*
 * Input classification names, plus byte, count and depth ceilings for workspace revision
 * structures: root envelope, catalog leaves and indexes, content packs, standalone blobs,
 * closures, node control requests, and the UTF-8 lengths of paths and identifiers.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

public static class WorkspaceRevisionInputClassifications
{
    public const string DeployableExecutionInput = "deployable-execution-input";
    public const string ControlPlaneCatalog = "control-plane-catalog";
    public const string EvidenceOrHistory = "evidence-or-history";
    public const string DevelopmentDependency = "development-dependency";
    public const string MutableLocalState = "mutable-local-state";
}

public static class WorkspaceRevisionSafetyLimits
{
    /// <summary>
    /// 64 × 1024 = 65,536 bytes, the same ceiling as MaximumNodeControlRequestBytes.
    /// </summary>
    public const int MaximumRootEnvelopeBytes = 64 * 1024;
    public const int MaximumCatalogRecordsPerLeaf = 1_024;
    public const int MaximumCatalogChildrenPerIndex = 256;
    public const int MaximumCatalogArtifactBytes = 4 * 1024 * 1024;
    public const int MaximumCatalogIndexLevels = 3;
    /// <summary>
    /// A full pack of 512 entries within 8 MiB (8,388,608 bytes) averages 16,384 bytes per entry.
    /// </summary>
    public const int MaximumContentPackEntries = 512;
    public const int MaximumContentPackBytes = 8 * 1024 * 1024;
    public const int MaximumStandaloneBlobBytes = 32 * 1024 * 1024;
    public const int MaximumClosureFiles = 4_096;
    /// <summary>
    /// Typed long and equal to 134,217,728 bytes; 4,096 files at the 32 MiB blob limit would total
    /// 137,438,953,472 bytes, beyond int range.
    /// </summary>
    public const long MaximumClosureExpandedBytes = 128L * 1024L * 1024L;
    public const int MaximumClosureArtifactReferences = 256;
    public const int MaximumClosureCanonicalBytes = 1024 * 1024;
    public const int MaximumNodeControlRequestBytes = 64 * 1024;
    public const long MaximumQualifiedLogicalPaths = 1_000_000L;
    public const int MaximumDependenciesPerCatalogRecord = 128;
    public const int MaximumGeneratedBindingUtf8Bytes = 256;
    /// <summary>
    /// These limits count UTF-8 bytes, not characters: non-ASCII text fits fewer characters, e.g.
    /// 1,024 bytes holds only 256 four-byte characters.
    /// </summary>
    public const int MaximumPathUtf8Bytes = 1_024;
    public const int MaximumPathSegmentUtf8Bytes = 255;
    public const int MaximumKindUtf8Bytes = 128;
    public const int MaximumContractTokenUtf8Bytes = 128;
    public const int MaximumTenantIdUtf8Bytes = 128;
    public const int MaximumWorkspaceIdUtf8Bytes = 128;
    public const int MaximumRevisionIdUtf8Bytes = 256;
    public const int MaximumReleaseIdUtf8Bytes = 128;
    public const int MaximumProjectionContractIdUtf8Bytes = 128;
    public const int MaximumKeyIdUtf8Bytes = 128;
}
