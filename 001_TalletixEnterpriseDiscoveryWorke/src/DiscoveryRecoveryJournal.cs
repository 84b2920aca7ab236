/*
 * Records how far one leased discovery attempt has progressed, and enforces the rules for
 * persisting and advancing that record. Entries are serialized to UTF-8 JSON, checked by decoding
 * them back, and rejected unless valid for the caller's execution family. Each new entry must be a
 * permitted stage transition that keeps authorization, runtime identity and grant unchanged. An
 * entry may be removed only with a server outcome matching its stage.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Talletix.Semantics.Execution;
namespace Talletix.Enterprise.DiscoveryWorker;

public sealed record DiscoveryRecoveryEntry(
    int Version,
    EnterpriseLeaseAuthorizationRequest Authorization,
    EnterpriseLeaseGrant Grant,
    string RuntimeIdentity,
    string Stage,
    EnterpriseDiscoveryResultCheckpoint? Result=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? FailureCode=null)
{
    /// <summary>
    /// Acquired and invoking carry neither result nor failure code, failure-pending only a
    /// recognized failure code, and the four later stages a sealed result whose work-input hash is
    /// recomputed from the grant's discovery and whose attempt equals the grant's. Any other stage
    /// fails.
    /// </summary>
    [JsonIgnore] public bool IsValid=>Version is 1
        && Authorization?.Validate().Count==0 && RuntimeIdentity is {Length:>0 and <=256}
        && RuntimeIdentity.All(value=>char.IsAsciiLetterOrDigit(value)||value=='-')
        && Grant?.Discovery is {ExecutionFamily:"api"or"browser"} discovery
        && Grant.LeaseId==Authorization.LeaseId && Grant.LeaseToken==Authorization.LeaseToken
        && EnterpriseDiscoveryWorkContract.MatchesLease(Authorization.TenantId,Grant)
        && (Stage is "acquired"or"invoking" ? Result is null && FailureCode is null
        : Stage=="failure-pending" ? Result is null && EnterpriseDiscoveryFailureRequest.IsFailureCode(FailureCode)
        : Stage is "staged"or"accepted"or"reconciled"or"resolved-failed"
        && FailureCode is null && EnterpriseDiscoveryResultContract.IsValid(Result)
        && Result.SealSha256 is not null
        && Result.WorkInputSha256==EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(discovery)
        && Result.AttemptNumber==Grant.AttemptNumber);
    /// <summary>
    /// Only failure-pending entries qualify; the failure code is non-null there because IsValid
    /// checks it.
    /// </summary>
    public EnterpriseDiscoveryFailureRequest FailureRequest()
    {
        if(Stage!="failure-pending"||!IsValid)
            throw new InvalidDataException("No pending discovery failure.");
        return new EnterpriseDiscoveryFailureRequest(Authorization,Grant.Discovery,Grant.AttemptNumber,FailureCode!);
    }
    /// <summary>
    /// The record count goes through the transfer contract's Decimal helper before being sent.
    /// </summary>
    public EnterpriseDiscoveryCompletionRequest CompletionRequest()
    {
        if(Stage!="staged"&&Stage!="accepted"&&Stage!="reconciled"&&Stage!="resolved-failed"||!IsValid)
            throw new InvalidDataException("No complete discovery result.");
        return new EnterpriseDiscoveryCompletionRequest(
            Authorization,Grant.Discovery,Grant.AttemptNumber,Result!.SealSha256!,
            EnterpriseDiscoveryTransferContract.Decimal(Result.RecordCount));
    }
    /// <summary>
    /// Keeps authorization tokens and result content out of logs and exception text.
    /// </summary>
    public override string ToString()=>"Discovery recovery (authority and content omitted)";
}

public static class DiscoveryRecoveryJournalContract
{
    public const int MaximumBytes=262_144;
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){
        MaxDepth=24,PropertyNameCaseInsensitive=false,
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    public static byte[] Encode(DiscoveryRecoveryEntry entry,string family)
    {
        RequireFamily(entry,family);
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(entry,Json);
        // Decoding the fresh bytes applies the checks a later reader would, so unreadable output
        // is never returned; the buffer is zeroed before the exception propagates.
        try{Decode(bytes,family);return bytes;}
        catch{CryptographicOperations.ZeroMemory(bytes);throw;}
    }
    public static DiscoveryRecoveryEntry Decode(byte[] bytes,string family)
    {
        // The structural read with fixed limits runs before deserialization, and the options
        // disallow unknown JSON members.
        if(!EnterpriseDocumentJson.TryReadObject(bytes,MaximumBytes,24,8192,65_536,128,256,out _))
            throw Invalid();
        try{
            var result=JsonSerializer.Deserialize<DiscoveryRecoveryEntry>(bytes,Json);
            RequireFamily(result,family);return result!;
        }catch(Exception exception)when(exception is JsonException or ArgumentException
            or InvalidOperationException)
        {throw Invalid();}
    }
    public static void RequireTransition(
        DiscoveryRecoveryEntry? previous,DiscoveryRecoveryEntry next,string family)
    {
        RequireFamily(next,family);
        if(previous is null)
        {
            if(next.Stage!="acquired")throw Invalid();
            return;
        }
        RequireFamily(previous,family);
        // Once a result or failure code is written, later entries must repeat it exactly; grants
        // are compared by serialized bytes through Same.
        if(previous.Authorization!=next.Authorization||previous.RuntimeIdentity!=next.RuntimeIdentity
            ||!Same(previous.Grant,next.Grant)||!CanTransition(previous.Stage,next.Stage)
            ||previous.Result is not null&&previous.Result!=next.Result
            ||previous.FailureCode is not null&&previous.FailureCode!=next.FailureCode)throw Invalid();
    }
    public static void RequireCompletionWriteRecovery(
        DiscoveryRecoveryEntry? previous,DiscoveryRecoveryEntry pending,
        string family,string tenantId,string nodeId)
    {
        RequireTransition(previous,pending,family);
        // Beyond an ordinary transition, the prior entry must belong to the given tenant and node,
        // the pending stage must be reconciled or resolved-failed, and result and failure code
        // must be unchanged.
        bool invalid=previous!.Authorization.TenantId!=tenantId
            ||previous.Authorization.NodeId!=nodeId
            ||pending.Stage is not("reconciled"or"resolved-failed")
            ||previous.Result!=pending.Result
            ||previous.FailureCode!=pending.FailureCode;
        if(invalid)throw Invalid();
    }
    public static void RequireRemoval(
        DiscoveryRecoveryEntry? expected,EnterpriseLeaseMutationResult rejection)
    {
        // An entry still acquired or invoking can be dropped only when the lease call for the same
        // lease was rejected as unavailable, not replayed, with no expiry and no reason.
        if(expected?.IsValid!=true||expected.Stage is not("acquired"or"invoking")
            ||rejection is null||rejection.Accepted||rejection.IdempotentReplay
            ||rejection.LeaseId!=expected.Authorization.LeaseId
            ||rejection.State!="unavailable"||rejection.ExpiresAt is not null
            ||rejection.Reason is not null)throw Invalid();
    }
    public static void RequireRemoval(
        DiscoveryRecoveryEntry? expected,EnterpriseDiscoveryFailureAcceptance acceptance)
    {
        // Each remaining overload pairs one stage with its outcome: failure-pending needs an
        // accepted failure, reconciled a reconciled receipt, resolved-failed a retained-failure
        // receipt, each matching the request rebuilt from the entry.
        if(expected?.IsValid!=true||expected.Stage!="failure-pending"
            ||acceptance?.Accepted!=true||!acceptance.Matches(expected.FailureRequest()))
            throw Invalid();
    }
    public static void RequireRemoval(
        DiscoveryRecoveryEntry? expected,EnterpriseDiscoveryCompletionReceipt receipt)
    {
        if(expected?.IsValid!=true||expected.Stage!="reconciled"
            ||receipt?.Reconciled!=true||!receipt.Matches(expected.CompletionRequest()))
            throw Invalid();
    }
    public static void RequireRemoval(
        DiscoveryRecoveryEntry? expected,EnterpriseDiscoveryRetainedFailureReceipt receipt)
    {
        if(expected?.IsValid!=true||expected.Stage!="resolved-failed"
            ||receipt?.Matches(expected.CompletionRequest())!=true)throw Invalid();
    }
    static void RequireFamily(DiscoveryRecoveryEntry? entry,string family)
    {
        if(family is not("api"or"browser")||entry?.IsValid!=true
            ||entry.Grant.Discovery.ExecutionFamily!=family)throw Invalid();
    }
    /// <summary>
    /// Repeating the current stage is always allowed. For example invoking to staged passes, staged
    /// to invoking or failure-pending to staged fails, and reconciled and resolved-failed accept
    /// only themselves.
    /// </summary>
    static bool CanTransition(string prior,string next)=>prior==next||
        prior=="acquired"&&next=="invoking"||
        prior=="invoking"&&next is "staged"or"failure-pending"||
        (prior=="staged"||prior=="accepted")&&next is "accepted"or"reconciled"or"resolved-failed";
    /// <summary>
    /// Equality by serialized JSON under the journal's options; both buffers are zeroed afterwards
    /// because they can hold lease tokens.
    /// </summary>
    public static bool Same<T>(T first,T second)
    {
        byte[] left=JsonSerializer.SerializeToUtf8Bytes(first,Json);
        byte[] right=JsonSerializer.SerializeToUtf8Bytes(second,Json);
        try{return left.AsSpan().SequenceEqual(right);}
        finally
        {CryptographicOperations.ZeroMemory(left);CryptographicOperations.ZeroMemory(right);}
    }
    /// <summary>
    /// Every check raises this same message, so callers cannot tell which one failed.
    /// </summary>
    static InvalidDataException Invalid()=>new(
        "Discovery recovery state is invalid; admission remains suspended.");
}
