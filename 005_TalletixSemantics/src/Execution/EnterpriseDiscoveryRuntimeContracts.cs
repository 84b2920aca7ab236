/*
 * Defines records for discovery transfers: a consumer grant that checks its fields and derives a
 * digest identity, plus preview, result and record shapes. The grant can be tested against a
 * handoff route's job revision, consumer and evaluation policy. Each record's ToString returns a
 * fixed label instead of its field values.
 */
using System.Text.Json; using Talletix.Semantics.Catalog; using Talletix.Semantics.WorkspaceRevisions;
namespace Talletix.Semantics.Execution;
public sealed record EnterpriseDiscoveryConsumerGrant(string TenantId,string WorkspaceId,string ConsumerId,string EvaluationPolicySha256,string PolicySha256)
{
 /// <summary>
 /// Checks the three identifiers (length limit 128) and both hashes first, then digests all five
 /// fields in declaration order under the versioned label.
 /// </summary>
 public string Identity(){foreach(var value in new[]{TenantId,WorkspaceId,ConsumerId})WorkspaceRevisionText.RequireIdentity(value,128);WorkspaceRevisionHash.RequireSha256(EvaluationPolicySha256);WorkspaceRevisionHash.RequireSha256(PolicySha256);return WorkspaceRevisionWorkInputDigest.Compute("discovery-consumer-grant-v1",TenantId,WorkspaceId,ConsumerId,EvaluationPolicySha256,PolicySha256);}
 /// <summary>
 /// PolicySha256 is not compared here, so grants that differ only in that hash match the same
 /// route.
 /// </summary>
 public bool Matches(EnterpriseDiscoveryHandoffRoute route)=>route.Job.Revision.TenantId==TenantId&&route.Job.Revision.WorkspaceId==WorkspaceId&&route.ConsumerId==ConsumerId&&route.EvaluationPolicySha256==EvaluationPolicySha256;
 public override string ToString()=>"Discovery consumer grant (identity omitted)";
}
public sealed record EnterpriseDiscoveryTransferPreview(string Status,string? Confirmation=null){public override string ToString()=>"Discovery transfer preview (binding omitted)";}
public sealed record EnterpriseDiscoveryTransferResult(string Status,string? TransferSha256=null){public override string ToString()=>"Discovery transfer result (identity omitted)";}
public sealed record EnterpriseDiscoveryTransferRecord(string Ordinal,string PayloadBase64,string PayloadSha256,string PlanSha256,string TargetDomain){public override string ToString()=>"Discovery transfer record (content omitted)";}
