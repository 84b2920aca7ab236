using System.Text.Json;

namespace Talletix.Enterprise.NodeClient;

/// <summary>Asks the control plane to materialize one leased extractor output as a data-product batch.</summary>
public sealed record EnterpriseLeaseMaterializationRequest(
    string TenantId,
    string NodeId,
    string LeaseId,
    string LeaseToken,
    string BatchId,
    DateTimeOffset ObservedAt,
    JsonElement ExtractorOutput);

/// <summary>The materialization verdict; the batch hash and counts are set only when accepted.</summary>
public sealed record EnterpriseLeaseMaterializationResult(
    bool Accepted,
    string? FailureCode = null,
    string? DataProductId = null,
    string? DataProductRevisionId = null,
    string? PipelineId = null,
    string? RecordSchemaRevisionId = null,
    string? BatchId = null,
    string? BatchSha256 = null,
    long AcceptedCount = 0,
    long CurrentUpdatedCount = 0,
    bool IdempotentReplay = false);

/// <summary>Declares one artifact a lease uploads: its id, kind, media type, lower-case SHA-256 and byte length.</summary>
public sealed record EnterpriseLeaseArtifactUploadRequest(
    string TenantId,
    string NodeId,
    string LeaseId,
    string LeaseToken,
    string ArtifactId,
    string Kind,
    string MediaType,
    string Sha256,
    long Length);
