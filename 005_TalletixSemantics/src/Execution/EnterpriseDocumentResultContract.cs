using System.Text;
using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// One document job's result as a node submits it under its lease: the document work it was
/// leased, the outcome and the record (empty when the outcome is "failed").
/// </summary>
public sealed record EnterpriseDocumentResultSubmission(
    EnterpriseLeaseAuthorizationRequest Lease,
    WorkspaceRevisionKey Key,
    string CampaignId,
    string WorkUnitId,
    int AttemptNumber,
    JsonElement Work,
    string Outcome,
    byte[] RecordUtf8)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => Lease?.Validate().Count == 0 && Key?.Validate().Count == 0 && Lease.TenantId == Key.TenantId &&
        EnterpriseDocumentProcessingContract.IsIdentity(CampaignId, 256) && EnterpriseDocumentProcessingContract.IsIdentity(WorkUnitId, 256) &&
        AttemptNumber > 0 && Work.ValueKind == JsonValueKind.Object && EnterpriseDocumentResultContract.ValidRecord(Outcome, RecordUtf8);

    public override string ToString() => "Enterprise document result submission (content omitted)";
}

/// <summary>The control plane's proof that one document result was stored: what, for which work, and its digest.</summary>
public sealed record EnterpriseDocumentResultReceipt(
    WorkspaceRevisionKey Key,
    string CampaignId,
    string WorkUnitId,
    int AttemptNumber,
    JsonElement Work,
    string Outcome,
    string ResultDigest,
    DateTimeOffset AcceptedAt)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid
    {
        get
        {
            if (Key?.Validate().Count != 0 || !EnterpriseDocumentProcessingContract.IsIdentity(CampaignId, 256) ||
                !EnterpriseDocumentProcessingContract.IsIdentity(WorkUnitId, 256) || AttemptNumber < 1 || Work.ValueKind != JsonValueKind.Object ||
                !EnterpriseDocumentResultContract.IsOutcome(Outcome) || AcceptedAt == default) return false;
            try { WorkspaceRevisionHash.RequireSha256(ResultDigest); return true; }
            catch (WorkspaceRevisionContractException) { return false; }
        }
    }
}

/// <summary>Rules of document results: the outcomes, which records each allows, and the digest binding a record to its work.</summary>
public static class EnterpriseDocumentResultContract
{
    public const string Contract = "talletix.document-result.v1";

    public static bool IsOutcome(string? outcome) => outcome is "extracted" or "empty" or "failed";

    /// <summary>"extracted" needs one bounded JSON object record, "empty" and "failed" need no bytes.</summary>
    public static bool ValidRecord(string? outcome, byte[]? recordUtf8) => outcome switch
    {
        "extracted" => recordUtf8 is { Length: > 0 } && EnterpriseDiscoveryResultContract.TryReadRecord(recordUtf8, out _),
        "empty" or "failed" => recordUtf8 is { Length: 0 },
        _ => false
    };

    /// <summary>Length-framed digest over the contract, the canonical work, the outcome and the record bytes.</summary>
    public static string Digest(JsonElement work, string outcome, byte[] recordUtf8) =>
        WorkspaceRevisionWorkInputDigest.Compute(Contract, Encoding.UTF8.GetString(EnterpriseDocumentJson.CanonicalBytes(work)), outcome,
            WorkspaceRevisionHash.Sha256(recordUtf8));
}
