/*
 * Runs one discovery work cycle for a single tenant and node, one call at a time. A call either
 * resumes the persisted recovery entry or checks the local workspace, trust file, spool capacity
 * and history stores, sends a heartbeat, takes at most one lease, persists it as "acquired" and
 * resumes it. The helpers move an entry through string stages such as "staged", "accepted",
 * "reconciled" and "resolved-failed", writing each stage to recovery storage before acting on it,
 * so a restart resumes from the last written stage. Finished or failed work preserves the
 * "current" and "preparing" directories into a history store and then removes the entry. Any
 * inconsistent state throws InvalidDataException instead of continuing.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Enterprise.Bundles;
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
namespace Talletix.Enterprise.DiscoveryWorker;
public partial class DiscoveryWorkerLifecycle:IDisposable
{
    private readonly IEnterpriseNodeControlPlaneClient _client;private readonly IDiscoveryRecoveryStorage _storage;private readonly IDiscoveryWorkerRuntime _executor;private readonly string _tenantId;
    /// <summary>
    /// _family is fixed at construction; RunOnceAsync throws if the executor later reports a
    /// different family.
    /// </summary>
    private readonly string _nodeId;private readonly string _trustFile;private readonly IWorkerStateFiles _files;private readonly string _family;
    private readonly DiscoveryResultSpool _spool;private readonly WorkerAuditStore _audit;
    private readonly WorkerWorkspaceHistoryStore _rejected;private readonly WorkerWorkspaceHistoryStore _completed;private readonly long _cacheMaximumBytes;
    /// <summary>
    /// The gate has one permit, so concurrent RunOnceAsync calls run one after another. RootTrust
    /// adapts the store's verification result, copying only Accepted and FailureCode.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);private sealed class RootTrust(WorkspaceRevisionRootTrustStore store):IEnterpriseWorkspaceRevisionRootTrustVerifier{public EnterpriseWorkspaceRevisionRootTrustResult Verify(WorkspaceRevisionRootEnvelope envelope,DateTimeOffset now){var result=store.VerifyRootEnvelope(envelope,now);return new(result.Accepted,result.FailureCode);}}
    public DiscoveryWorkerLifecycle(IEnterpriseNodeControlPlaneClient client,IDiscoveryRecoveryStorage storage,IDiscoveryWorkerRuntime executor,IWorkerStateFiles files,string tenantId,string nodeId,string trustFile,long spoolMaximumBytes=1_073_741_824L,long auditMaximumBytes=1_073_741_824L,long rejectedMaximumBytes=1_073_741_824L,long cacheMaximumBytes=268_435_456L,long completedMaximumBytes=1_073_741_824L)
    {
        // Tenant and node ids are validated through WorkspaceRevisionKey and
        // EnterpriseLeaseAuthorizationRequest, with fixed literals for the other fields; any
        // reported error rejects construction, as does a trust path that is not fully qualified.
        if(new WorkspaceRevisionKey(tenantId,"workspace","revision").Validate().Count!=0||new EnterpriseLeaseAuthorizationRequest(tenantId,nodeId,"lease","token").Validate().Count!=0||!Path.IsPathFullyQualified(trustFile))throw Invalid();
        // The cache limit must lie between 32 MiB (33,554,432 bytes) and 1 TiB inclusive; the
        // default 268,435,456 is 256 MiB.
        if(cacheMaximumBytes is <32L*1024*1024 or >1024L*1024*1024*1024)throw Invalid();
        ArgumentNullException.ThrowIfNull(client);ArgumentNullException.ThrowIfNull(storage);ArgumentNullException.ThrowIfNull(executor);ArgumentNullException.ThrowIfNull(files);
        _family=executor.ExecutionFamily;_files=files;if(_family is not("api" or "browser"))throw Invalid();
        _cacheMaximumBytes=cacheMaximumBytes;_client=client;_storage=storage;_executor=executor;_tenantId=tenantId;_nodeId=nodeId;_trustFile=trustFile;
        // The audit store lives in an "audit" directory beside WorkspaceRoot, so a workspace root
        // of /data/ws gives /data/audit.
        _spool=new(storage.SpoolRoot,files,spoolMaximumBytes);_audit=new(Path.Combine(Path.GetDirectoryName(storage.WorkspaceRoot)!,"audit"),files,auditMaximumBytes);
        // Both history stores share WorkspaceRoot and the same two size arguments; they differ
        // only in their byte cap and disposition.
        _rejected=new(storage.WorkspaceRoot,files,rejectedMaximumBytes,128L*1024*1024,32*1024,WorkspaceHistoryDisposition.Rejected);_completed=new(storage.WorkspaceRoot,files,completedMaximumBytes,128L*1024*1024,32*1024,WorkspaceHistoryDisposition.Completed);
    }
    public async Task<string> RunOnceAsync(CancellationToken token=default)
    {
        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release never runs without a matching acquire.
        await _gate.WaitAsync(token);
        try
        {
            if(_executor.ExecutionFamily!=_family)throw Invalid();
            // A persisted entry always wins, so no new lease is requested while earlier work is
            // still recorded.
            var entry=_storage.Read(_tenantId,_nodeId);if(entry is not null)return await ResumeAsync(entry,token);
            // With no entry, a leftover "current" or "preparing" path (even a dangling link)
            // matches no recorded work, so the run refuses to proceed.
            if(Exists(Path.Combine(_storage.WorkspaceRoot,"current"))||Exists(Path.Combine(_storage.WorkspaceRoot,"preparing")))throw Invalid();
            // The verifier is discarded here; reading it makes a bad trust file fail before any
            // control-plane call.
            ReadTrust();var runtime=_executor.ComputeRuntimeIdentity();
            // Capacity is checked before the heartbeat, so no lease is taken whose result could
            // not be spooled.
            if(!await _spool.HasAdmissionCapacityAsync(token))return"waiting-for-storage";
            await _audit.ReadStatusAsync(token);
            _rejected.ReadStatus();_completed.ReadStatus();
            // The heartbeat offers one slot for this family and zero for the other, at protocol
            // version 3; the reply must echo the tenant, node and version 3.
            var admission=await _client.RecordHeartbeatAsync(new(_tenantId,_nodeId,runtime,"node",[_family],EnterpriseDiscoveryWorkContract.RequiredCapabilities(_family),_family=="api"?1:0,_family=="browser"?1:0,DateTimeOffset.UtcNow,3,_family=="api"?"api-leases":"browser-leases",true,true),token);if(admission.TenantId!=_tenantId||admission.NodeId!=_nodeId||admission.ProtocolVersion!=3)throw Invalid();
            if(admission.State!="online")return"admission-disabled";
            var acquired=await _client.AcquireLeasesAsync(new(_tenantId,_nodeId,[_family],1,120),token);
            // The grant count must equal the list length and be at most one; an empty grant ends
            // the cycle as "idle".
            if(acquired.TenantId!=_tenantId||acquired.NodeId!=_nodeId||acquired.Leases is null||acquired.GrantedCount!=acquired.Leases.Count||acquired.Leases.Count>1)throw Invalid();if(acquired.Leases.Count==0)return"idle";
            var grant=acquired.Leases[0];if(grant.Discovery?.ExecutionFamily!=_family||!EnterpriseDiscoveryWorkContract.MatchesLease(_tenantId,grant))throw Invalid();
            // The entry is written as "acquired" before ResumeAsync runs, so a crash after this
            // point is picked up by the storage read on the next call.
            entry=new(1,new(_tenantId,_nodeId,grant.LeaseId,grant.LeaseToken),grant,runtime,"acquired",null,null);_storage.Write(entry);return await ResumeAsync(entry,token);
        }finally{_gate.Release();}
    }
    private async Task<string> ReconcileCompletionAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        // The spooled checkpoint for this work digest and attempt must compare equal to the
        // entry's recorded result.
        var request=entry.CompletionRequest()!;if(await _spool.ReadCheckpointAsync(entry.Result!.WorkInputSha256,entry.Grant.AttemptNumber,token)!=entry.Result)throw Invalid();
        // A locally retained failure takes priority over a completion. Stage "resolved-failed"
        // without one means the local record was lost, so it throws.
        var retainedFailure=await _spool.ReadRetainedFailureAsync(request,token);if(retainedFailure is not null)return await ResolveRetainedFailureAsync(entry,retainedFailure,token);if(entry.Stage=="resolved-failed")throw Invalid();
        var receipt=await _spool.ReadCompletionAsync(request,token);
        if(receipt is null)
        {
            // Stage "reconciled" is written only after the receipt was retained locally, so a
            // missing local receipt at that stage is inconsistent.
            if(entry.Stage=="reconciled")throw Invalid();
            receipt=await _client.ReadDiscoveryCompletionAsync(request,token);if(!receipt.Matches(request))throw Invalid();
            // An unreconciled completion checks the server's retained failure. "resolved-failed"
            // is spooled and then resolved; any other non-pending status waits. With both pending,
            // null is returned; otherwise the result is "completion-awaiting-reconciliation".
            if(!receipt.Reconciled){var failure=await _client.ReadDiscoveryRetainedFailureAsync(request,token);if(!failure.Matches(request))throw Invalid();if(failure.Status=="resolved-failed")return await ResolveRetainedFailureAsync(entry,await _spool.RetainRetainedFailureAsync(request,failure.Receipt!,token),token);if(failure.Status!="pending")return"retained-failure-awaiting-reconciliation";return receipt.Status=="pending"?null!:"completion-awaiting-reconciliation";}
            receipt=await _spool.RetainCompletionAsync(request,receipt,token);
        }
        // Recording "reconciled" before preserving, auditing and removing lets a crash after this
        // point reuse the spooled receipt without reading the server again.
        if(entry.Stage!="reconciled"){entry=entry with{Stage="reconciled"};_storage.Write(entry);}
        // Preserving "current" must succeed. The "preparing" result is ignored because that
        // directory normally no longer exists.
        if(!_completed.Preserve(entry.Authorization,"current"))throw Invalid();_completed.Preserve(entry.Authorization,"preparing");
        await AuditAsync(entry,"completion",receipt.Outcome.Status,entry.Result!.RecordCount,token);_storage.RemoveReconciled(entry,receipt);return receipt.Outcome.Status;
    }
    private async Task<string> ResolveRetainedFailureAsync(DiscoveryRecoveryEntry entry,EnterpriseDiscoveryRetainedFailureReceipt receipt,CancellationToken token)
    {
        if(entry.Stage=="reconciled"||!receipt.Matches(entry.CompletionRequest()!))throw Invalid();
        // The stage is written before the cleanup steps, so a rerun reaches this path again
        // through the spooled failure receipt.
        if(entry.Stage!="resolved-failed"){entry=entry with{Stage="resolved-failed"};_storage.Write(entry);}
        if(!_completed.Preserve(entry.Authorization,"current"))throw Invalid();_completed.Preserve(entry.Authorization,"preparing");
        await AuditAsync(entry,"completion","failed",entry.Result!.RecordCount,token);_storage.RemoveResolvedFailure(entry,receipt);return "resolved-failed";
    }
    private async Task<string> SubmitFailureAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        // A sealed checkpoint for this work and attempt means a result exists, so reporting
        // failure is refused.
        var request=entry.FailureRequest()!;if((await _spool.ReadCheckpointAsync(EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work),request.AttemptNumber,token))?.SealSha256 is not null)throw Invalid();
        // A non-accepted failure keeps the entry unchanged so a later run can retry.
        var result=await _client.FailDiscoveryLeaseAsync(request,token);if(!result.Matches(request))throw Invalid();if(!result.Accepted)return"failure-awaiting-reconciliation";
        // Failed work goes to the rejected history, while reconciled completions go to the
        // completed history.
        await AuditAsync(entry,"completion","failed",0,token);foreach(var name in new[]{"current","preparing"})_rejected.Preserve(entry.Authorization,name);_storage.RemoveAcknowledgedFailure(entry,result);return"failed";
    }
    private async Task<string> ReconcileRejectionAsync(DiscoveryRecoveryEntry entry,DiscoveryLeaseAuthority authority,CancellationToken token)
    {
        // Without a rejection, the authority is treated as cancellation, carrying its execution
        // token.
        var rejection=authority.Rejection??throw new OperationCanceledException(authority.ExecutionToken);
        if(entry.Stage=="invoking")
        {
            // An entry stuck in "invoking" may already have a sealed checkpoint written before a
            // crash. If its seal file also exists, the entry advances to "staged" with that result
            // and is delivered rather than discarded.
            var digest=EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(entry.Grant.Discovery!);var local=await _spool.ReadCheckpointAsync(digest,entry.Grant.AttemptNumber,token);
            if(local?.SealSha256 is not null)
            {
                if(await _spool.ReadSealAsync(digest,entry.Grant.AttemptNumber,token)is null)throw Invalid();
                entry=entry with{Stage="staged",Result=local};_storage.Write(entry);
            }
        }
        // Failure and accepted stages wait for reconciliation, and staged work is redelivered;
        // only the remaining stages are archived as rejected and removed.
        if(entry.Stage=="failure-pending")return"failure-awaiting-reconciliation";if(entry.Stage=="accepted")return"accepted-awaiting-reconciliation";if(entry.Stage=="staged")return await RecoverDeliveryAsync(entry,token);
        foreach(var name in new[]{"current","preparing"})_rejected.Preserve(entry.Authorization,name);_storage.RemoveRejected(entry,rejection);return"lease-rejected";
    }
    private async Task<string> RecoverDeliveryAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        // Delivery requires a staged or accepted entry with a sealed result that still equals the
        // spooled checkpoint.
        if(entry.Stage is not("staged" or "accepted")||entry.Result?.SealSha256 is null||await _spool.ReadCheckpointAsync(entry.Result.WorkInputSha256,entry.Grant.AttemptNumber,token)!=entry.Result)throw Invalid();
        await AuditAsync(entry,"recovery","delivery-offer",entry.Result.RecordCount,token);
        var outcome=await new DiscoveryResultDelivery(_spool,_client).RecoverAsync(entry.Authorization,entry.Grant.Discovery!,entry.Grant.AttemptNumber,32,token);
        // Each outcome maps to a waiting status. "accepted" must acknowledge exactly the record
        // count; 500 records with 499 acknowledged throws.
        if(outcome.Status=="pending-review")return"recovery-awaiting-review";if(outcome.Status=="pending")return"recovery-delivery-pending";if(outcome.Status is "lease-denied" or "result-conflict" or "lease-active")return"sealed-awaiting-reconciliation";if(outcome.Status is "quota-exceeded" or "revision-unavailable" or "unavailable")return"recovery-waiting-for-storage";if(outcome.Status!="accepted"||outcome.AcknowledgedRecords!=entry.Result.RecordCount)throw Invalid();
        // Only a staged entry is audited and advanced to "accepted"; an already accepted entry is
        // re-offered without a second audit record.
        if(entry.Stage=="staged"){await AuditAsync(entry,"recovery","accepted",entry.Result.RecordCount,token);_storage.Write(entry with{Stage="accepted"});}
        return"awaiting-handoff";
    }
    private async Task<string> PrepareDirectoryAsync(EnterpriseWorkspaceRevisionCacheLease prepared,CancellationToken token)
    {
        // Both directories existing at once means a move was interrupted in an unknown way, so it
        // throws.
        var current=Path.Combine(_storage.WorkspaceRoot,"current");var temporary=Path.Combine(_storage.WorkspaceRoot,"preparing");if(Exists(current)&&Exists(temporary))throw Invalid();
        // A new tree is built and verified in "preparing" and then moved, so "current" appears
        // only in verified form.
        if(!Exists(current)){RemovePartialPreparation(temporary,prepared.Closure);_files.PrepareDirectory(temporary);await EnterpriseExactClosureMaterializer.MaterializeAsync(temporary,prepared.Closure,prepared.CachedArtifacts,token);if(!await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(temporary,prepared.Closure,token))throw Invalid();_files.MoveDirectory(temporary,current);}
        // An existing "current" is re-verified against the closure on every call, not only after
        // it is built.
        if(!await EnterpriseExactClosureMaterializer.VerifyDirectoryAsync(current,prepared.Closure,token))throw Invalid();return current;
    }
    private void RemovePartialPreparation(string path,WorkspaceRevisionExactClosure closure)
    {
        // Deletion is limited to the exact "preparing" path under WorkspaceRoot.
        if(!Exists(path))return;if(Path.GetFullPath(path)!=Path.GetFullPath(Path.Combine(_storage.WorkspaceRoot,"preparing")))throw Invalid();
        // Allowed directories are every prefix before a '/' in the closure paths, so "a/b/c.txt"
        // allows "a" and "a/b".
        _files.PrepareDirectory(path);var entries=closure.Entries.ToDictionary(static entry=>entry.Path,StringComparer.Ordinal);var directories=entries.Keys.SelectMany(static value=>Enumerable.Range(0,value.Length).Where(index=>value[index]=='/').Select(index=>value[..index])).ToHashSet(StringComparer.Ordinal);var pending=new Stack<string>();pending.Push(path);var scanned=0;
        // The depth-first scan throws on more than 32768 entries, on links or reparse points, on
        // unexpected directories, and on files missing from the closure or longer than expected.
        // Shorter files pass, as a partial write leaves them.
        while(pending.TryPop(out var directory))foreach(var item in Directory.EnumerateFileSystemEntries(directory)){if(++scanned>32768||new FileInfo(item).LinkTarget is not null||File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))throw Invalid();var relative=Path.GetRelativePath(path,item).Replace(Path.DirectorySeparatorChar,'/');if(Directory.Exists(item)){if(!directories.Contains(relative))throw Invalid();pending.Push(item);}else{_files.ValidateOwnedFile(item);if(!entries.TryGetValue(relative,out var expected)||new FileInfo(item).Length>expected.ContentLength)throw Invalid();}}
        // The tree is deleted only after the whole scan passes.
        _files.DeleteDirectory(path);
    }
    private IEnterpriseWorkspaceRevisionRootTrustVerifier ReadTrust()
    {
        // The file is read with a 65536-byte cap and checked by
        // EnterpriseDocumentJson.TryReadObject before deserializing.
        var json=_files.ReadPublic(_trustFile,65536);JsonElement _=default;if(!EnterpriseDocumentJson.TryReadObject(json,65536,8,2048,8192,128,128,out _))throw Invalid();
        // Unknown JSON members are disallowed, and the document must validate and yield a
        // configured store.
        var document=JsonSerializer.Deserialize<WorkspaceRevisionTrustDocument>(json,new JsonSerializerOptions(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow})??throw Invalid();if(document.Validate().Count!=0)throw Invalid();var store=new WorkspaceRevisionRootTrustStore(document.Keys);return store.IsConfigured?new RootTrust(store):throw Invalid();
    }
    /// <summary>
    /// The audit outcome is "failed" only for state "failed"; invocation details are added to the
    /// payload only when an invocation is passed.
    /// </summary>
    private Task AuditAsync(DiscoveryRecoveryEntry entry,string phase,string state,long count,CancellationToken token,DiscoveryInvocationResult? invocation=null)=>_audit.AppendAsync(new(Guid.NewGuid().ToString("N"),DateTimeOffset.UtcNow,_tenantId,"enterprise-node","local","discovery.execute","execution",phase,"high",["discovery.execute"],state=="failed"?"failed":"succeeded",false,0,"{}",JsonSerializer.Serialize(invocation is null?(object)new{state,recordCount=count}:new{state,recordCount=count,failureCode=invocation.FailureCode,campaignId=entry.Grant.CampaignId,workUnitId=entry.Grant.WorkUnitId,attemptNumber=entry.Grant.AttemptNumber,nodeId=_nodeId,diagnostic=invocation.Diagnostic,elapsedMilliseconds=invocation.ElapsedMilliseconds,peakWorkingSetBytes=invocation.PeakWorkingSetBytes}),WorkspaceId:entry.Grant.WorkspaceId),token);
    /// <summary>
    /// A link whose target is missing still counts as existing.
    /// </summary>
    private static bool Exists(string path)=>File.Exists(path)||Directory.Exists(path)||new FileInfo(path).LinkTarget is not null;
    /// <summary>
    /// Every inconsistent state raises this same exception type with a fixed message.
    /// </summary>
    private static InvalidDataException Invalid()=>new("Discovery worker state requires exact recovery before further execution.");
    public void Dispose(){_spool.Dispose();_audit.Dispose();_rejected.Dispose();_completed.Dispose();_gate.Dispose();}
}
