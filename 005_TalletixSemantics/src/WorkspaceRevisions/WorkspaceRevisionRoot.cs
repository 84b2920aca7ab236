/*
 * Fixed strings for the workspace revision format and its failure codes. The contract gives schema
 * and projection identifiers, a signature algorithm name, a media type for each artifact kind and
 * for the exact closure, and canonical domains; each domain is the schema discriminator plus a dot
 * and a suffix. The failure codes name checks a revision can fail, from truncation, trailing bytes
 * and UTF-8 through paths, catalog structure, packs, signatures and closure.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

public static class WorkspaceRevisionContract
{
    public const string SchemaDiscriminator = "talletix.enterprise.workspace-revision.mvp";
    public const string ProjectionContractId = "talletix.enterprise.workspace-projection.mvp";
    /// <summary>
    /// Names ECDSA over P-256 with SHA-256; P1363 is the fixed-width r‖s signature encoding, 64
    /// bytes for P-256, rather than DER.
    /// </summary>
    public const string SignatureAlgorithm = "ecdsa-p256-sha256-p1363";
    public const string RootMediaType = "application/vnd.talletix.enterprise.workspace-revision-root";
    public const string CatalogLeafMediaType = "application/vnd.talletix.enterprise.workspace-revision-catalog-leaf";
    public const string CatalogIndexMediaType = "application/vnd.talletix.enterprise.workspace-revision-catalog-index";
    public const string ContentPackMediaType = "application/vnd.talletix.enterprise.workspace-revision-content-pack";
    /// <summary>
    /// The only media type here without the shared application/vnd prefix: the generic binary type.
    /// </summary>
    public const string StandaloneBlobMediaType = "application/octet-stream";
    public const string ExactClosureMediaType = "application/vnd.talletix.enterprise.workspace-revision-closure";
    /// <summary>
    /// The root alone has three distinct domains: one for its canonical form, one for its envelope
    /// and one for its signing input.
    /// </summary>
    public const string RootCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.root";
    public const string RootEnvelopeCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.root-envelope";
    public const string RootSigningDomain = "talletix.enterprise.workspace-revision.mvp.root-signing-input";
    public const string CatalogLeafCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.catalog-leaf";
    public const string CatalogIndexCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.catalog-index";
    public const string ContentPackCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.content-pack";
    public const string ExactClosureCanonicalDomain = "talletix.enterprise.workspace-revision.mvp.exact-closure";
}

public static class WorkspaceRevisionFailureCodes
{
    /// <summary>
    /// Each value is "workspace-revision-" plus a suffix, the same prefix the closure failure codes
    /// extend.
    /// </summary>
    public const string Schema = "workspace-revision-schema";
    public const string Domain = "workspace-revision-domain";
    public const string Truncated = "workspace-revision-truncated";
    public const string TrailingBytes = "workspace-revision-trailing-bytes";
    public const string Utf8 = "workspace-revision-utf8";
    public const string StringLength = "workspace-revision-string-length";
    public const string Identity = "workspace-revision-identity";
    public const string Digest = "workspace-revision-digest";
    public const string Length = "workspace-revision-length";
    public const string Count = "workspace-revision-count";
    public const string Overflow = "workspace-revision-overflow";
    public const string Path = "workspace-revision-path";
    public const string PathOrder = "workspace-revision-path-order";
    public const string PathCaseCollision = "workspace-revision-path-case-collision";
    public const string ArtifactKind = "workspace-revision-artifact-kind";
    public const string ArtifactReference = "workspace-revision-artifact-reference";
    public const string CatalogDepth = "workspace-revision-catalog-depth";
    public const string CatalogRange = "workspace-revision-catalog-range";
    public const string CatalogGap = "workspace-revision-catalog-gap";
    public const string CatalogAggregate = "workspace-revision-catalog-aggregate";
    public const string PackReference = "workspace-revision-pack-reference";
    public const string PackContent = "workspace-revision-pack-content";
    public const string RootAggregate = "workspace-revision-root-aggregate";
    public const string SignatureContract = "workspace-revision-signature-contract";
    public const string SignatureInvalid = "workspace-revision-signature-invalid";
    /// <summary>
    /// Its value has no suffix; WorkspaceRevisionClosureFailureCodes adds one to it for each
    /// closure case.
    /// </summary>
    public const string Closure = "workspace-revision-closure";
}
