/*
 * Defines the wire records for a paged discovery transfer and its receipt, and the checks and
 * digests that bind them together. Identity derives a transfer hash from a route and a grant hash.
 * PageIdentity re-checks a page against that hash, enforces ordinal and size limits, re-projects
 * each record from the route and its payload, and digests the result. ReceiptIdentity combines the
 * transfer and page hashes. Integers travel as canonical decimal strings through Decimal and
 * Position, and an unconfigured repository answers every call with empty, null or "unavailable"
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;
/// <summary>
/// ToString is overridden so that logging a page prints fixed text instead of its records and
/// hashes.
/// </summary>
public sealed record EnterpriseDiscoveryTransferPage(int SchemaVersion,string TransferSha256,string GrantSha256,string RouteBase64,string FirstOrdinal,string NextOrdinal,string RecordCount,IReadOnlyList<EnterpriseDiscoveryTransferRecord> Records,string PageSha256){public override string ToString()=>"Discovery transfer page (content omitted)";}
/// <summary>
/// Like the page, a logged receipt prints fixed text and hides its hashes and ordinals.
/// </summary>
public sealed record EnterpriseDiscoveryTransferReceipt(string Status,string TransferSha256,string PageSha256,string FirstOrdinal,string NextOrdinal,string ReceiptSha256,bool OwnershipComplete){public override string ToString()=>"Discovery transfer receipt (identity omitted)";}
public static class EnterpriseDiscoveryTransferContract
{
 /// <summary>
 /// Of these limits, only MaximumRecords and MaximumPayloadBytes are checked in this file.
 /// </summary>
 public const int MaximumRecords=128,MaximumPayloadBytes=1_048_576,MaximumWireBytes=2_097_152,HeaderReservationBytes=8192,ReceiptReservationBytes=4096;
 /// <summary>
 /// Writes a non-negative value in invariant culture with no sign or separators. Negative values
 /// throw the contract's ArgumentException.
 /// </summary>
 public static string Decimal(long value)=>value<0?throw Invalid():value.ToString(CultureInfo.InvariantCulture);
 /// <summary>
 /// Accepts only the canonical form. NumberStyles.None rejects signs, whitespace and separators,
 /// and the round trip through Decimal rejects leading zeros, so "7" yields 7 while "007" throws.
 /// </summary>
 public static long Position(string value){if(!long.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out long number)||number<0||Decimal(number)!=value)throw Invalid();return number;}
 /// <summary>
 /// The grant hash is checked before hashing, so a malformed grant throws instead of producing a
 /// digest.
 /// </summary>
 public static string Identity(EnterpriseDiscoveryHandoffRoute route,string grantSha256){WorkspaceRevisionHash.RequireSha256(grantSha256);return WorkspaceRevisionWorkInputDigest.Compute("discovery-transfer-v1",EnterpriseDiscoveryHandoffRouting.Identity(route),grantSha256);}
 /// <summary>
 /// The campaign version passes through Decimal, so a negative version throws.
 /// </summary>
 public static string Confirmation(string transferSha256,long campaignVersion,string campaignState,string dispatchState,string workState)=>WorkspaceRevisionWorkInputDigest.Compute("discovery-transfer-review-v1",transferSha256,Decimal(campaignVersion),campaignState,dispatchState,workState);
 /// <summary>
 /// Rebuilds the page digest from validated fields and throws on any inconsistency. The page's own
 /// PageSha256 is never read here.
 /// </summary>
 public static string PageIdentity(EnterpriseDiscoveryTransferPage page)
 {
  WorkspaceRevisionHash.RequireSha256(page.TransferSha256);WorkspaceRevisionHash.RequireSha256(page.GrantSha256);
  long first=Position(page.FirstOrdinal),next=Position(page.NextOrdinal),total=Position(page.RecordCount);
  // The ordinal window [first, next) must fit within total and match the record count. For
  // example, first 128, next 256 and total 300 require exactly 128 records. An empty page is
  // allowed only when total is 0.
  if(page.SchemaVersion!=1||page.Records is null||page.Records.Count>MaximumRecords||first>next||next>total||next-first!=page.Records.Count||(page.Records.Count==0&&total!=0))throw Invalid();
  // The text length is capped before decoding. Malformed base64 makes FromBase64String throw
  // FormatException rather than the contract exception.
  if(page.RouteBase64 is null||page.RouteBase64.Length>174_764)throw Invalid();byte[] bytes=Convert.FromBase64String(page.RouteBase64);
  // Re-encoding must reproduce the text exactly, which rejects non-canonical base64. The decoded
  // route, combined with the grant, must reproduce TransferSha256, which ties the page to one
  // route and grant.
  if(Convert.ToBase64String(bytes)!=page.RouteBase64||!EnterpriseDiscoveryHandoffRouting.TryRead(bytes,out EnterpriseDiscoveryHandoffRoute route)||Identity(route,page.GrantSha256)!=page.TransferSha256)throw Invalid();
  // The digest input starts with a tag and the page header, then adds four fields per record in
  // order. GrantSha256 and RouteBase64 enter only through TransferSha256.
  List<string> values=["discovery-transfer-page-v1",page.TransferSha256,page.FirstOrdinal,page.NextOrdinal,page.RecordCount];int payload=0;
  // Record ordinals must run consecutively from first, so record i carries ordinal first+i.
  for(int i=0;i<page.Records.Count;i++){var row=page.Records[i];if(Position(row.Ordinal)!=first+i)throw Invalid();
   // Decoded sizes are summed across the page, and the running total is checked against
   // MaximumPayloadBytes after each record.
   if(row.PayloadBase64 is null||row.PayloadBase64.Length>87_384)throw Invalid();byte[] raw=Convert.FromBase64String(row.PayloadBase64);if(Convert.ToBase64String(raw)!=row.PayloadBase64||(payload+=raw.Length)>MaximumPayloadBytes)throw Invalid();
   // The payload hash, plan hash and target domain are recomputed from the route, the ordinal and
   // the raw bytes. Because the ordinal is an input, a record cannot be moved to another position.
   var projection=EnterpriseDiscoveryHandoffRouting.Project(route,first+i,raw);if(projection.PayloadSha256!=row.PayloadSha256||projection.PlanSha256!=row.PlanSha256||projection.TargetDomain!=row.TargetDomain)throw Invalid();
   values.AddRange([row.Ordinal,row.PayloadSha256,row.PlanSha256,row.TargetDomain]);}
  return WorkspaceRevisionWorkInputDigest.Compute([.. values]);
 }
 /// <summary>
 /// Only the tag and the two hashes are digested, and neither argument is validated here.
 /// </summary>
 public static string ReceiptIdentity(string transfer,string page)=>WorkspaceRevisionWorkInputDigest.Compute("discovery-transfer-receipt-v1",transfer,page);
 private static ArgumentException Invalid()=>new("Invalid discovery transfer contract.");
}
/// <summary>
/// Stands in when no transfer backend is configured. Lists come back as empty version-1 pages with
/// null cursors, lookups return null, and preview and activate report "unavailable". Arguments and
/// tokens are not inspected.
/// </summary>
public sealed class UnavailableEnterpriseDiscoveryTransferRepository : IEnterpriseDiscoveryTransferRepository
{
 public bool IsConfigured=>false;
 public System.Threading.Tasks.Task<EnterpriseDiscoveryAttemptPage> ListDiscoveryAttemptsAsync(string tenant,string workspace,string campaign,EnterpriseDiscoveryAttemptCursor after,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult(new EnterpriseDiscoveryAttemptPage(1,new EnterpriseDiscoveryCampaignScope(tenant,workspace,campaign),Array.Empty<EnterpriseDiscoveryAttemptSummary>(),null));
 public System.Threading.Tasks.Task<EnterpriseDiscoveryProposalSource?> ReadDiscoveryProposalSourceAsync(EnterpriseDiscoveryRouteScope scope,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult<EnterpriseDiscoveryProposalSource?>(null);
 public System.Threading.Tasks.Task<EnterpriseDiscoveryRoutePage> ListDiscoveryRoutesAsync(EnterpriseDiscoveryRouteScope scope,string? after,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult(new EnterpriseDiscoveryRoutePage(1,scope,Array.Empty<EnterpriseDiscoveryRouteSummary>(),null));
 public System.Threading.Tasks.Task<EnterpriseDiscoveryRouteReview?> ReadDiscoveryRouteReviewAsync(EnterpriseDiscoveryRouteScope scope,string routeSha256,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult<EnterpriseDiscoveryRouteReview?>(null);
 /// <summary>
 /// The empty list still carries grant.Identity(), which keeps it scoped to the caller's grant.
 /// </summary>
 public System.Threading.Tasks.Task<EnterpriseDiscoveryTransferList> ListPendingDiscoveryTransfersAsync(EnterpriseDiscoveryConsumerGrant grant,string? after,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult(new EnterpriseDiscoveryTransferList(1,grant.Identity(),Array.Empty<string>(),null));
 public System.Threading.Tasks.Task<EnterpriseDiscoveryHandoffRoute?> ResolveDiscoveryTransferAsync(EnterpriseDiscoveryConsumerGrant grant,string transferSha256,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult<EnterpriseDiscoveryHandoffRoute?>(null);
 public System.Threading.Tasks.Task<EnterpriseDiscoveryTransferPreview> PreviewDiscoveryTransferAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult(new EnterpriseDiscoveryTransferPreview("unavailable",null));
 public System.Threading.Tasks.Task<EnterpriseDiscoveryTransferResult> ActivateDiscoveryTransferAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,string confirmation,string requestId,Talletix.Semantics.Audit.OperationalAuditMutationContext audit,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult(new EnterpriseDiscoveryTransferResult("unavailable",null));
 public System.Threading.Tasks.Task<EnterpriseDiscoveryTransferPage?> ReadDiscoveryTransferPageAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,long firstOrdinal,Talletix.Semantics.Audit.OperationalAuditMutationContext audit,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult<EnterpriseDiscoveryTransferPage?>(null);
 public System.Threading.Tasks.Task<EnterpriseDiscoveryTransferReceipt?> AcceptDiscoveryTransferReceiptAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,long firstOrdinal,string pageSha256,Talletix.Semantics.Audit.OperationalAuditMutationContext audit,System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.FromResult<EnterpriseDiscoveryTransferReceipt?>(null);
}
