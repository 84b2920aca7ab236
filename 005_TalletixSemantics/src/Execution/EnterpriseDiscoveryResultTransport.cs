/*
 * Converts discovery, lease, failure, recovery and retained-failure contract objects to and from
 * UTF-8 JSON, using one shared set of serializer options and a size limit for each message. Every
 * reader goes through TryRead, which checks byte length, UTF-8 validity, depth, node count and
 * property names before deserializing. The contract's own IsValid or Validate check runs after
 * that. Many writers check the contract, serialize it and feed the bytes back through the matching
 * reader, so whatever they return passes that reader. Response writers only enforce the response
 * size limit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public static class EnterpriseDiscoveryResultTransport
{
    /// <summary>
    /// Byte limits for each wire message; readers reject anything longer, and TryRead also rejects
    /// empty input. Responses and receipts share 16 KiB. Renewal, failure, completion and offer
    /// requests share the renewal limit. Result and recovered-result submissions share the 1 MiB
    /// limit.
    /// </summary>
    public const int MaximumRequestBytes = 1_048_576,
        MaximumResponseBytes = 16_384,
        MaximumRenewalRequestBytes = 131_072,
        MaximumWorkBindingBytes = 131_072,
        MaximumRecoveryOperatorRequestBytes = 2_048,
        MaximumRetainedFailureCommandBytes = 2_048,
        MaximumRetainedFailureSelectionBytes = 256;
    /// <summary>
    /// Created to throw on invalid byte sequences; TryRead relies on that to turn malformed UTF-8
    /// into a DecoderFallbackException.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is turned off, so readers
    /// accept only the exact names the writers emit. Any unknown property makes deserialization
    /// throw, which TryRead turns into false. The depth matches the one TryRead gives JsonDocument.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24
    };
    /// <summary>
    /// Walks the parsed tree depth-first and spends one unit of the caller's values budget per
    /// element, root included, so the budget caps the total node count; a root object with two
    /// string properties uses 3. Objects may hold at most 512 properties, each named with 1 to 128
    /// characters and no ordinal duplicates, which JsonDocument itself would allow. Arrays may hold
    /// at most 256 items and strings at most 65,536 UTF-8 bytes. The first breach returns false
    /// without visiting the rest.
    /// </summary>
    static bool IsWithinBounds<T>(JsonElement value, ref int values) where T:class
    { if(--values < 0) return false;
      if(value.ValueKind is JsonValueKind.Object) { HashSet<string> names = new(StringComparer.Ordinal); foreach(JsonProperty item in value.EnumerateObject()) if(names.Count >= 512 || item.Name.Length is < 1 or > 128 || !names.Add(item.Name) || !IsWithinBounds<T>(item.Value, ref values)) return false; }
      else if(value.ValueKind is JsonValueKind.Array) { if(value.GetArrayLength()>MaximumRetainedFailureSelectionBytes) return false; foreach(JsonElement item in value.EnumerateArray()) if(!IsWithinBounds<T>(item, ref values)) return false; }
      else if(value.ValueKind is JsonValueKind.String && Utf8.GetByteCount(value.GetString()!)>65_536) return false;
      return true; }
    /// <summary>
    /// A null or invalid binding throws before serializing. The bytes are then read back through
    /// TryReadWorkBinding, so a throw at the end means the encoding breaks a storage bound or does
    /// not survive re-serialization unchanged.
    /// </summary>
    public static byte[] WriteWorkBinding(EnterpriseDiscoveryWorkBinding work)
    { if(work?.IsValid!=true) throw new ArgumentException("Invalid discovery work binding."); byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(work, Json); return TryReadWorkBinding(bytes, out _)?bytes:throw new ArgumentException("Discovery work binding exceeds its storage bounds."); }
    /// <summary>
    /// Besides the bounds and IsValid, the input must equal the re-serialization of the parsed
    /// object byte for byte. Only the exact form this class writes is accepted; extra whitespace,
    /// reordered properties or different escaping all fail.
    /// </summary>
    public static bool TryReadWorkBinding(ReadOnlyMemory<byte> bytes, out EnterpriseDiscoveryWorkBinding? work)
    { work=null; return TryRead(bytes,MaximumWorkBindingBytes,8_192,out EnterpriseDiscoveryWorkBinding? parsed)&&parsed?.IsValid==true&&bytes.Span.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(parsed,Json))&&(work=parsed)!=null; }
    /// <summary>
    /// Same write-then-read pattern as WriteWorkBinding, checked against the 1 MiB request limit
    /// and a 532,480-node budget, without the byte-for-byte comparison.
    /// </summary>
    public static byte[] WriteSubmission(EnterpriseDiscoveryResultSubmission request) { if(request?.IsValid!=true) throw new ArgumentException("Invalid discovery result submission."); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json); return TryReadSubmission(bytes,out _)?bytes:throw new ArgumentException("Discovery result submission exceeds its wire bounds."); }
    /// <summary>
    /// The out value is assigned only as the last link of the chain, so it stays null whenever an
    /// earlier check fails.
    /// </summary>
    public static bool TryReadSubmission(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryResultSubmission? request){request=null;return TryRead(bytes,MaximumRequestBytes,532_480,out EnterpriseDiscoveryResultSubmission? value)&&value?.IsValid==true&&(request=value)!=null; }
    /// <summary>
    /// Acceptances get only TryRead's structural checks, with no IsValid call, under 16 KiB and a
    /// 1,024-node budget.
    /// </summary>
    public static bool TryReadAcceptance(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryResultAcceptance? response)=>TryRead(bytes,MaximumResponseBytes,1_024,out response);
    public static byte[] WriteRenewal(EnterpriseDiscoveryLeaseRenewalRequest request)
    { if(request?.IsValid!=true) throw new ArgumentException("Invalid discovery renewal."); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json); return TryReadRenewal(bytes,out _)?bytes:throw new ArgumentException("Discovery renewal exceeds its wire bounds."); }
    public static bool TryReadRenewal(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryLeaseRenewalRequest? request){request=null;return TryRead(bytes,MaximumRenewalRequestBytes,8_192,out EnterpriseDiscoveryLeaseRenewalRequest? value)&&value?.IsValid==true&&(request=value)!=null; }
    /// <summary>
    /// Response writers skip validation and the read-back; they only refuse encodings over 16 KiB.
    /// </summary>
    public static byte[] WriteAcceptance(EnterpriseDiscoveryResultAcceptance response) { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(response,Json); return bytes.Length<=MaximumResponseBytes?bytes:throw new ArgumentException("Discovery result response exceeds its wire bounds."); }
    public static byte[] WriteFailure(EnterpriseDiscoveryFailureRequest request)
    { if(request?.IsValid!=true) throw new ArgumentException("Invalid discovery failure."); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json); return TryReadFailure(bytes,out _)?bytes:throw new ArgumentException("Discovery failure exceeds its wire bounds."); }
    /// <summary>
    /// Failure requests reuse the renewal size limit and its 8,192-node budget.
    /// </summary>
    public static bool TryReadFailure(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryFailureRequest? request){request=null;return TryRead(bytes,MaximumRenewalRequestBytes,8_192,out EnterpriseDiscoveryFailureRequest? value)&&value?.IsValid==true&&(request=value)!=null; }
    /// <summary>
    /// Failure acceptances and completion receipts get a 128-node budget, tighter than the 1,024
    /// nodes allowed for result acceptances.
    /// </summary>
    public static bool TryReadFailureAcceptance(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryFailureAcceptance? response)=>TryRead(bytes,MaximumResponseBytes,128,out response);
    public static byte[] WriteFailureAcceptance(EnterpriseDiscoveryFailureAcceptance response) { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(response,Json); return bytes.Length<=MaximumResponseBytes?bytes:throw new ArgumentException("Discovery failure response exceeds its bound."); }
    public static byte[] WriteCompletionRequest(EnterpriseDiscoveryCompletionRequest request)
    { if(request?.IsValid!=true) throw new ArgumentException("Invalid discovery completion request."); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(request,Json); return TryReadCompletionRequest(bytes,out _)?bytes:throw new ArgumentException("Discovery completion request exceeds its bounds."); }
    public static bool TryReadCompletionRequest(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryCompletionRequest? request){request=null;return TryRead(bytes,MaximumRenewalRequestBytes,8_192,out EnterpriseDiscoveryCompletionRequest? value)&&value?.IsValid==true&&(request=value)!=null; }
    public static bool TryReadCompletionReceipt(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryCompletionReceipt? response)=>TryRead(bytes,MaximumResponseBytes,128,out response);
    public static byte[] WriteCompletionReceipt(EnterpriseDiscoveryCompletionReceipt response) { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(response,Json); return bytes.Length<=MaximumResponseBytes?bytes:throw new ArgumentException("Discovery completion receipt exceeds its bound."); }
    /// <summary>
    /// The length check comes first, so oversized input is never decoded or parsed. GetCharCount is
    /// called only so the strict encoding throws on invalid UTF-8. After that the document is
    /// parsed with depth 24, the root must be an object and the tree must fit IsWithinBounds before
    /// deserialization runs. Failures of the listed exception types become false, and result stays
    /// null unless deserialization yields an object.
    /// </summary>
    static bool TryRead<T>(ReadOnlyMemory<byte> bytes,int maximum,int values,out T? result) where T:class
    { result=null; if(bytes.Length<1||bytes.Length>maximum) return false; try { _=Utf8.GetCharCount(bytes.Span); JsonDocumentOptions o=new(){MaxDepth=24}; using JsonDocument d=JsonDocument.Parse(bytes,o); return d.RootElement.ValueKind==JsonValueKind.Object&&IsWithinBounds<T>(d.RootElement,ref values)&&(result=JsonSerializer.Deserialize<T>(d.RootElement,Json))!=null; } catch(Exception ex) when(ex is JsonException or DecoderFallbackException or ArgumentException or InvalidOperationException) { return false; } }
    public static byte[] WriteRecoveryAcceptance(EnterpriseDiscoveryDeliveryRecoveryAcceptance value)=>WriteRecoveryResponse(value);
    /// <summary>
    /// All recovery responses are read with the 16 KiB limit and a 1,024-node budget, and none of
    /// them get a validity check.
    /// </summary>
    public static bool TryReadRecoveryAcceptance(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryAcceptance? value)=>TryRead(bytes,MaximumResponseBytes,1_024,out value);
    public static byte[] WriteRecoveredResultAcceptance(EnterpriseDiscoveryDeliveryRecoveryResultAcceptance value)=>WriteRecoveryResponse(value);
    public static bool TryReadRecoveredResultAcceptance(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryResultAcceptance? value)=>TryRead(bytes,MaximumResponseBytes,1_024,out value);
    /// <summary>
    /// Review contents are checked against their own Scope and Selection before the size-limited
    /// write.
    /// </summary>
    public static byte[] WriteRecoveryReview(EnterpriseDiscoveryDeliveryRecoveryReview value) { value.Validate(value.Scope,value.Selection); return WriteRecoveryResponse(value); }
    public static bool TryReadRecoveryReview(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryReview? value)=>TryRead(bytes,MaximumResponseBytes,1_024,out value);
    public static byte[] WriteRecoveryDecision(EnterpriseDiscoveryDeliveryRecoveryDecision value)=>WriteRecoveryResponse(value);
    public static bool TryReadRecoveryDecision(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryDecision? value)=>TryRead(bytes,MaximumResponseBytes,1_024,out value);
    static byte[] WriteRecoveryResponse<T>(T value) { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json); return bytes.Length<=MaximumResponseBytes?bytes:throw new ArgumentException("Discovery recovery response exceeds its wire bounds."); }
    /// <summary>
    /// Validate throws on a bad action. The output is not size-checked here, but
    /// TryReadRecoveryAction rejects anything over 2,048 bytes.
    /// </summary>
    public static byte[] WriteRecoveryAction(EnterpriseDiscoveryDeliveryRecoveryAction value) { value.Validate(); return JsonSerializer.SerializeToUtf8Bytes(value,Json); }
    /// <summary>
    /// Only an ArgumentException from Validate becomes false; other exception types propagate to
    /// the caller.
    /// </summary>
    public static bool TryReadRecoveryAction(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryAction? value)
    { value=null; if(!TryRead(bytes,MaximumRecoveryOperatorRequestBytes,64,out EnterpriseDiscoveryDeliveryRecoveryAction? parsed)||parsed is null) return false;
      try { parsed.Validate(); value=parsed; return true; } catch(ArgumentException) { return false; } }
    public static byte[] WriteRecoveryCommand(EnterpriseDiscoveryDeliveryRecoveryCommand value) { value.Validate(); return JsonSerializer.SerializeToUtf8Bytes(value,Json); }
    /// <summary>
    /// Validate failures of either listed type become false, and the 64-node budget keeps commands
    /// to a few fields.
    /// </summary>
    public static bool TryReadRecoveryCommand(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryCommand? value)
    { value=null; if(!TryRead(bytes,MaximumRetainedFailureCommandBytes,64,out EnterpriseDiscoveryDeliveryRecoveryCommand? parsed)||parsed is null) return false;
      try { parsed.Validate(); value=parsed; return true; } catch(Exception ex) when(ex is ArgumentException or WorkspaceRevisionContractException) { return false; } }
    /// <summary>
    /// There is no validation before serializing, so correctness rests on the read-back, where
    /// TryReadRecoveryOffer applies IsValid. Even a null offer, which serializes to a non-object,
    /// fails there and throws ArgumentException.
    /// </summary>
    public static byte[] WriteRecoveryOffer(EnterpriseDiscoveryDeliveryRecoveryOffer offer)
    { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(offer,Json); return TryReadRecoveryOffer(bytes,out _)?bytes:throw new ArgumentException("Invalid recovery offer."); }
    public static bool TryReadRecoveryOffer(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoveryOffer? offer)
    { offer=null; return TryRead(bytes,MaximumRenewalRequestBytes,8_192,out EnterpriseDiscoveryDeliveryRecoveryOffer? parsed)&&parsed?.IsValid==true&&(offer=parsed)!=null; }
    /// <summary>
    /// Works like WriteRecoveryOffer, with the check coming from Validate inside
    /// TryReadRecoverySubmission.
    /// </summary>
    public static byte[] WriteRecoverySubmission(EnterpriseDiscoveryDeliveryRecoverySubmission submission)
    { byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(submission,Json); return TryReadRecoverySubmission(bytes,out _)?bytes:throw new ArgumentException("Invalid recovered result."); }
    /// <summary>
    /// Recovered results share the result submission's 1 MiB limit and 532,480-node budget.
    /// </summary>
    public static bool TryReadRecoverySubmission(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryDeliveryRecoverySubmission? submission)
    { submission=null; if(!TryRead(bytes,MaximumRequestBytes,532_480,out EnterpriseDiscoveryDeliveryRecoverySubmission? parsed)||parsed is null) return false;
      try { parsed.Validate(); submission=parsed; return true; } catch(Exception ex) when(ex is ArgumentException or WorkspaceRevisionContractException) { return false; } }
    /// <summary>
    /// Selections are validated but not read back, so only TryReadRetainedFailureSelection enforces
    /// the 256-byte limit.
    /// </summary>
    public static byte[] WriteRetainedFailureSelection(EnterpriseDiscoveryRetainedFailureSelection value)
    { ArgumentNullException.ThrowIfNull(value); value.Validate(); return JsonSerializer.SerializeToUtf8Bytes(value,Json); }
    public static bool TryReadRetainedFailureSelection(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryRetainedFailureSelection? value)
        => TryReadRetainedFailure(bytes,MaximumRetainedFailureSelectionBytes,candidate=>candidate.Validate(),out value);
    /// <summary>
    /// After validation, the bytes are read back against the 16 KiB response limit; the review and
    /// receipt writers below follow the same steps.
    /// </summary>
    public static byte[] WriteRetainedFailureReadResult(EnterpriseDiscoveryRetainedFailureReadResult value)
    { ArgumentNullException.ThrowIfNull(value); value.Validate(); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);
      return TryReadRetainedFailureReadResult(bytes,out _)?bytes:throw new ArgumentException("Invalid retained failure read result."); }
    public static bool TryReadRetainedFailureReadResult(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryRetainedFailureReadResult? value)
        => TryReadRetainedFailure(bytes,MaximumResponseBytes,candidate=>candidate.Validate(),out value);
    /// <summary>
    /// The read-back applies the 2,048-byte command limit, so an oversized command throws here.
    /// </summary>
    public static byte[] WriteRetainedFailureCommand(EnterpriseDiscoveryRetainedFailureCommand value)
    { ArgumentNullException.ThrowIfNull(value); value.Validate(); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);
      return TryReadRetainedFailureCommand(bytes,out _)?bytes:throw new ArgumentException("Invalid retained failure command."); }
    public static bool TryReadRetainedFailureCommand(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryRetainedFailureCommand? value)
        => TryReadRetainedFailure(bytes,MaximumRetainedFailureCommandBytes,candidate=>candidate.Validate(),out value);
    public static byte[] WriteRetainedFailureReview(EnterpriseDiscoveryRetainedFailureReview value)
    { ArgumentNullException.ThrowIfNull(value); value.Validate(); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);
      return TryReadRetainedFailureReview(bytes,out _)?bytes:throw new ArgumentException("Invalid retained failure review."); }
    public static bool TryReadRetainedFailureReview(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryRetainedFailureReview? value)
        => TryReadRetainedFailure(bytes,MaximumResponseBytes,candidate=>candidate.Validate(),out value);
    public static byte[] WriteRetainedFailureReceipt(EnterpriseDiscoveryRetainedFailureReceipt value)
    { ArgumentNullException.ThrowIfNull(value); value.Validate(); byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);
      return TryReadRetainedFailureReceipt(bytes,out _)?bytes:throw new ArgumentException("Invalid retained failure receipt."); }
    public static bool TryReadRetainedFailureReceipt(ReadOnlyMemory<byte> bytes,out EnterpriseDiscoveryRetainedFailureReceipt? value)
        => TryReadRetainedFailure(bytes,MaximumResponseBytes,candidate=>candidate.Validate(),out value);
    /// <summary>
    /// Shared reader for retained-failure messages. It applies a 128-node budget, then the type's
    /// Validate delegate; an ArgumentException or WorkspaceRevisionContractException from that
    /// delegate yields false and leaves value null.
    /// </summary>
    static bool TryReadRetainedFailure<T>(ReadOnlyMemory<byte> bytes,int maximum,Action<T> validate,out T? value) where T:class
    { value=null; if(!TryRead(bytes,maximum,128,out T? parsed)||parsed is null) return false;
      try { validate(parsed); value=parsed; return true; }
      catch(Exception ex) when(ex is ArgumentException or WorkspaceRevisionContractException) { return false; } }
}
