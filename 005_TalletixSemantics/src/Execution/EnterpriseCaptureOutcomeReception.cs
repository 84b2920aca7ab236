/*
 * Validates, fingerprints and stores nothing itself: it checks what a node reports for an
 * enterprise HTTP capture and turns it into a receipt that can check itself. A submission is
 * checked in three steps: its observation metadata (status, media type, encoding, size and the
 * https URL chain), then the body length and SHA-256 against that metadata, then optionally
 * against a discovery plan. Observation metadata is written as canonical JSON, and it is read back
 * only if rewriting it gives the same bytes. Command and receipt identities are domain-tagged
 * digests, and a receipt carries the digest of all its other fields. A repository stub reports
 * itself unconfigured and faults all three calls.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseCaptureOutcomeReceipt(EnterpriseCaptureWorkBinding Work,string LeaseId,string NodeId,int AttemptNumber,string EnrollmentGeneration,string Outcome,string OutcomeSha256,string? BodySha256,int BodyLength,string AcceptedAt,string ReceiptSha256){
 [JsonIgnore] public bool IsValid=>EnterpriseCaptureOutcomeContract.IsValid(this);
 /// <summary>
 /// Compares work, lease, node, attempt and outcome digest only; generation, body fields and
 /// acceptance time are not part of the match.
 /// </summary>
 public bool Matches(EnterpriseCaptureLeaseRequest request,string outcomeSha256)=>IsValid
  &&request?.IsValid==true&&Work==request.Work&&LeaseId==request.Lease.LeaseId&&NodeId==request.Lease.NodeId&&AttemptNumber==request.AttemptNumber&&OutcomeSha256==outcomeSha256;
 /// <summary>
 /// Returns fixed text, so a receipt placed in a log message prints no lease, node or digest
 /// values.
 /// </summary>
 public override string ToString()=>"Capture outcome receipt (identities omitted)";
}

public sealed record EnterpriseCaptureOutcomeAcceptance(string Status,EnterpriseCaptureOutcomeReceipt? Receipt=null){
 [JsonIgnore] public bool Accepted=>Status is "accepted" or "replayed";
 /// <summary>
 /// Accepted statuses need a receipt that matches the request, and the five listed non-accepted
 /// statuses must carry none; any other status fails. For example, "pending" with no receipt gives
 /// true, and "accepted" with no receipt gives false.
 /// </summary>
 public bool Matches(EnterpriseCaptureLeaseRequest request,string outcomeSha256)=>Accepted
  ?Receipt?.Matches(request,outcomeSha256)==true:Status is "pending" or "lease-denied" or "conflict" or "quota-exceeded" or "unavailable"&&Receipt is null;
 public override string ToString()=>"Capture outcome acceptance (identities omitted)";
}

public static class EnterpriseCaptureOutcomeContract{
 private static readonly UTF8Encoding Utf8=new(false,true);
 /// <summary>
 /// Caps the canonical observation JSON at 32768 bytes, enforced both when writing and when
 /// reading.
 /// </summary>
 public const int MaximumMetadataBytes=32*1024;
 public const int MaximumSubmissionBytes=6*1024*1024;
 public const int MaximumReceiptBytes=16*1024;
 /// <summary>
 /// Millisecond precision with a literal Z, so only strings produced by Timestamp survive
 /// ReadTimestamp.
 /// </summary>
 public const string TimestampFormat="yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
 /// <summary>
 /// A submission is valid when its request is, its observation passes ValidateObservation, and the
 /// body is exactly the bytes the observation describes.
 /// </summary>
 public static bool IsValid(EnterpriseHttpCaptureSubmission value){
  // Rejects a null request or body before the observation checks, because the later lines
  // dereference both.
  if(value?.Request?.IsValid!=true||value.BodyUtf8 is null)return false;
  // Only argument and contract exceptions become false; any other exception propagates.
  try{ValidateObservation(value.Observation);}catch(Exception ex)when(ex is ArgumentException or WorkspaceRevisionContractException){return false;}
  return value.BodyUtf8.Length==value.Observation.BodyLength&&WorkspaceRevisionHash.Sha256(value.BodyUtf8)==value.Observation.BodySha256;
 }
 /// <summary>
 /// A receipt is valid when its work and identities are, its outcome is a known one, its digests
 /// and timestamp are in their only accepted form, and ReceiptSha256 is its own identity.
 /// </summary>
 public static bool IsValid(EnterpriseCaptureOutcomeReceipt value){
  try{
   // NumberStyles.None rejects signs and whitespace, and the round-trip rejects leading zeros:
   // "007" parses to 7, prints "7" and fails.
   if(value is null||!EnterpriseCaptureWorkContract.IsValid(value.Work)||value.AttemptNumber<1||value.BodyLength<0||
    value.Outcome is not("captured"or"http-error"or"capture-failed"or"capture-interrupted")||
    !long.TryParse(value.EnrollmentGeneration,NumberStyles.None,CultureInfo.InvariantCulture,out var generation)||generation.ToString(CultureInfo.InvariantCulture)!=value.EnrollmentGeneration)return false;
   WorkspaceRevisionText.RequireIdentity(value.LeaseId,128);WorkspaceRevisionText.RequireIdentity(value.NodeId,128);
   // A null BodySha256 is allowed, but a present one must pass the same digest check.
   WorkspaceRevisionHash.RequireSha256(value.OutcomeSha256);if(value.BodySha256 is not null)WorkspaceRevisionHash.RequireSha256(value.BodySha256);
   ReadTimestamp(value.AcceptedAt);
   // Recomputing the identity over every other field means any field changed after CreateReceipt
   // makes the receipt invalid.
   return value.ReceiptSha256==ReceiptIdentity(value);
  }catch(Exception ex)when(ex is ArgumentException or WorkspaceRevisionContractException or FormatException){return false;}
 }
 /// <summary>
 /// "http-error" is not a failure here; Outcome produces it for a completed capture with a non-2xx
 /// status.
 /// </summary>
 public static bool IsFailure(string code)=>code is "capture-failed" or "capture-interrupted";
 /// <summary>
 /// 404 gives "http-error" and 204 gives "captured"; ValidateObservation only admits 200–599.
 /// </summary>
 public static string Outcome(EnterpriseHttpCaptureObservation observation){if(observation.StatusCode<200||observation.StatusCode>299)return"http-error";return "captured";}
 public static string Timestamp(DateTimeOffset value)=>value.ToUniversalTime().ToString(TimestampFormat,CultureInfo.InvariantCulture);
 /// <summary>
 /// Parses as UTC, then reformats and compares, so a string with the wrong digit count or a
 /// different offset is rejected.
 /// </summary>
 public static DateTimeOffset ReadTimestamp(string value)=>DateTimeOffset.TryParseExact(value,TimestampFormat,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var parsed)&&Timestamp(parsed)==value?parsed:throw new ArgumentException("Invalid capture timestamp.");
 public static void ValidateObservation(EnterpriseHttpCaptureObservation? value){
  // Statuses 301–303, 307 and 308 are rejected, so a redirect can only appear as an entry in
  // Redirects. The body is capped at 4 MiB and the chain at five hops.
  var valid=value is not null&&value.StatusCode is>=200 and<=599 and not(>=301 and<=303 or 307 or 308)
   &&value.MediaType is null or "text/html"or "application/xhtml+xml"or "text/plain"or "application/json"
   &&value.SourceEncoding is "utf-8"or "us-ascii"or "iso-8859-1"&&value.BodyLength is>=0 and<=4*1024*1024
   &&value.Redirects is not null&&value.Redirects.Count<=5;
  if(!valid)throw new ArgumentException("Invalid capture observation.");
  WorkspaceRevisionHash.RequireSha256(value!.PlanSha256);WorkspaceRevisionHash.RequireSha256(value.BodySha256);
  ReadTimestamp(value.ObservedAt);
  // Seeding with the requested URL makes a redirect back to the start count as a repeat.
  var seen=new HashSet<string>(StringComparer.Ordinal){value.RequestedUrl};
  // Each URL must be 1–2048 characters, contain no whitespace or control characters, and be
  // absolute https on the default port with no user info and no '#'. A null entry is rejected
  // here, before it reaches the set.
  foreach(var url in new[]{value.RequestedUrl,value.FinalUrl}.Concat(value.Redirects)){if(url is null or{Length:<=0 or>2048}||url.Any(char.IsWhiteSpace)||url.Any(char.IsControl)||!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!uri.IsDefaultPort||uri.UserInfo.Length!=0||url.Contains('#'))throw new ArgumentException("Invalid capture observation URL.");}
  // A chain such as A→B→A fails at the second A.
  foreach(var redirect in value.Redirects)if(!seen.Add(redirect))throw new ArgumentException("Invalid capture redirect chain.");
  // With no redirects FinalUrl must equal RequestedUrl; otherwise it must equal the last redirect.
  if(value.FinalUrl!=(value.Redirects.Count==0?value.RequestedUrl:value.Redirects[^1]))throw new ArgumentException("Invalid capture final URL.");
 }
 public static bool MatchesPlan(EnterpriseHttpCaptureSubmission value,EnterpriseDiscoveryCapturePlan plan)=>value.IsValid&&value.Observation.PlanSha256==EnterpriseDiscoveryCaptureContract.Identity(plan)&&
  value.Observation.RequestedUrl==EnterpriseDiscoveryCaptureContract.RequestedUrl(plan)&&value.BodyUtf8.Length<=plan.MaximumResponseBytes&&value.Observation.Redirects.Count<=plan.MaximumRedirects&&new[]{value.Observation.RequestedUrl,value.Observation.FinalUrl}.Concat(value.Observation.Redirects).All(url=>EnterpriseDiscoveryCaptureContract.TryUrl(plan,url,out _));
 /// <summary>
 /// Web naming, but case-sensitive; unknown properties throw, and numbers written as strings are
 /// refused.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,NumberHandling=JsonNumberHandling.Strict};
 /// <summary>
 /// Validates before serializing, so invalid metadata is never written; the size cap applies to the
 /// canonical bytes.
 /// </summary>
 public static byte[] WriteObservation(EnterpriseHttpCaptureObservation value){ValidateObservation(value);var bytes=EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(value,Json));return bytes.Length<=MaximumMetadataBytes?bytes:throw new ArgumentException("Oversized capture metadata.");}
 /// <summary>
 /// Rewriting the deserialized value must reproduce the input exactly, so any other key order or
 /// spacing is rejected as noncanonical. The rewrite also revalidates the value.
 /// </summary>
 public static EnterpriseHttpCaptureObservation ReadObservation(byte[] bytes){if(!EnterpriseDocumentJson.TryReadObject(bytes,MaximumMetadataBytes,4,128,8192,32,8,out var element))throw new ArgumentException("Invalid capture metadata.");var value=JsonSerializer.Deserialize<EnterpriseHttpCaptureObservation>(element,Json)??throw new ArgumentException("Invalid capture metadata.");return bytes.AsSpan().SequenceEqual(WriteObservation(value))?value:throw new ArgumentException("Noncanonical capture metadata.");}
 /// <summary>
 /// Content is the hash of the canonical observation bytes; the body enters only through the
 /// observation's BodySha256.
 /// </summary>
 public static string HttpIdentity(EnterpriseHttpCaptureSubmission value){if(!value.IsValid)throw new ArgumentException("Invalid capture submission.");return CommandIdentity(value.Request,Outcome(value.Observation),WorkspaceRevisionHash.Sha256(WriteObservation(value.Observation)));}
 internal static string CommandIdentity(EnterpriseCaptureLeaseRequest request,string outcome,string content)=>CommandIdentity(request.Work,request.Lease.NodeId,request.Lease.LeaseId,request.AttemptNumber,outcome,content);
 /// <summary>
 /// The "capture-outcome-v1" tag keeps these digests apart from receipt digests, which use their
 /// own tag.
 /// </summary>
 internal static string CommandIdentity(EnterpriseCaptureWorkBinding work,string node,string lease,int attempt,string outcome,string content)=>WorkspaceRevisionWorkInputDigest.Compute(["capture-outcome-v1",work.Revision.TenantId,node,lease,attempt.ToString(CultureInfo.InvariantCulture),EnterpriseCaptureWorkContract.ComputeWorkInputSha256(work),outcome,content]);
 /// <summary>
 /// The receipt is built with an empty ReceiptSha256, which ReceiptIdentity does not read; the
 /// computed identity is then set with a with-expression. The final IsValid check turns bad inputs,
 /// such as attempt 0, into an exception.
 /// </summary>
 public static EnterpriseCaptureOutcomeReceipt CreateReceipt(EnterpriseCaptureLeaseRequest request,long generation,string outcome,string outcomeSha256,string? bodySha256,int bodyLength,DateTimeOffset acceptedAt){var receipt=new EnterpriseCaptureOutcomeReceipt(request.Work,request.Lease.LeaseId,request.Lease.NodeId,request.AttemptNumber,generation.ToString(CultureInfo.InvariantCulture),outcome,outcomeSha256,bodySha256,bodyLength,Timestamp(acceptedAt),"");receipt=receipt with{ReceiptSha256=ReceiptIdentity(receipt)};return receipt.IsValid?receipt:throw new ArgumentException("Invalid capture receipt.");}
 /// <summary>
 /// A null BodySha256 is digested as an empty string.
 /// </summary>
 private static string ReceiptIdentity(EnterpriseCaptureOutcomeReceipt value)=>WorkspaceRevisionWorkInputDigest.Compute(["capture-outcome-receipt-v1",EnterpriseCaptureWorkContract.ComputeWorkInputSha256(value.Work),value.LeaseId,value.NodeId,value.AttemptNumber.ToString(CultureInfo.InvariantCulture),value.EnrollmentGeneration,value.Outcome,value.OutcomeSha256,value.BodySha256??"",value.BodyLength.ToString(CultureInfo.InvariantCulture),value.AcceptedAt]);
}

public sealed class UnavailableEnterpriseCaptureOutcomeRepository:IEnterpriseCaptureOutcomeRepository{
 public bool IsConfigured=>false;
 public Task<EnterpriseCaptureOutcomeAcceptance> AcceptHttpCaptureAsync(EnterpriseHttpCaptureSubmission request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default)=>Unavailable();
 public Task<EnterpriseCaptureOutcomeAcceptance> FailCaptureAsync(EnterpriseCaptureFailureRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default)=>Unavailable();
 public Task<EnterpriseCaptureOutcomeAcceptance> ReadCaptureOutcomeAsync(EnterpriseCaptureOutcomeReadRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default)=>Unavailable();
 /// <summary>
 /// Returns a faulted task rather than throwing, so callers only see the exception when they await.
 /// </summary>
 private static Task<EnterpriseCaptureOutcomeAcceptance> Unavailable()=>Task.FromException<EnterpriseCaptureOutcomeAcceptance>(new InvalidOperationException("Capture outcome storage is unavailable."));
}
