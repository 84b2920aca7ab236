/*
 * Holds the outcome of one lease execution: success, optional failure code and digest, item count
 * and summary, with optional materialization, evidence and preview that default to null.
 */
using Talletix.Semantics.Artifacts;

namespace Talletix.Enterprise.Node;

internal sealed record NodeEnterpriseLeaseExecutionResult(
    bool Succeeded,
    string? FailureCode,
    string? ResultDigest,
    int ItemCount,
    string Summary,
    NodeEnterpriseMaterializationPayload? Materialization = null,
    EnterpriseExtractorCertificationEvidenceArtifact? CertificationEvidence = null,
    EnterpriseExtractorPreviewArtifact? OutputPreview = null);
