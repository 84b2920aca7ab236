using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
namespace Talletix.Enterprise.DiscoveryWorker;
public partial class DiscoveryWorkerLifecycle
{
    /// <summary>
    /// Continues a persisted attempt from its recorded stage. Each new stage is written before the
    /// step that depends on it, so a crash at any point resumes here without repeating an exchange
    /// the control plane has already seen.
    /// </summary>
    private async Task<string> ResumeAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        // Only an entry of this tenant, node and family is ever continued.
        if(!entry.IsValid||entry.Authorization.TenantId!=_tenantId||entry.Authorization.NodeId!=_nodeId||entry.Grant.Discovery!.ExecutionFamily!=_family)throw Invalid();
        switch(entry.Stage)
        {
            case "acquired":return await InvokeAsync(entry,token);
            case "invoking":
            {
                // The invocation did not survive the restart. A result it had already sealed is
                // still delivered; anything less is reported as interrupted.
                var local=await _spool.ReadCheckpointAsync(Digest(entry),entry.Grant.AttemptNumber,token);
                if(local?.SealSha256 is not null)return await DeliverAsync(await StageAsync(entry,local,token),token);
                entry=entry with{Stage="failure-pending",FailureCode="invocation-interrupted"};_storage.Write(entry);
                return await SubmitFailureAsync(entry,token);
            }
            case "failure-pending":return await SubmitFailureAsync(entry,token);
            case "staged":return await DeliverAsync(entry,token);
            // A completion the control plane has not settled yet sends the delivery offer again.
            case "accepted":return await ReconcileCompletionAsync(entry,token)??await RecoverDeliveryAsync(entry,token);
            default:return await ReconcileCompletionAsync(entry,token)??"completion-awaiting-reconciliation";
        }
    }
    private async Task<string> InvokeAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        using var authority=new DiscoveryLeaseAuthority(_client,entry.Authorization,entry.Grant,token);
        DiscoveryInvocationResult result;
        try
        {
            // The lease is proven before the revision is prepared, so a lease lost while waiting is
            // archived without touching the cache.
            if(!await authority.IsActiveAsync(token))return await ReconcileRejectionAsync(entry,authority,token);
            var grant=entry.Grant;
            await using var cache=new EnterpriseWorkspaceRevisionArtifactCache(_storage.CacheRoot,_client);
            await cache.InitializeAsync(ReadTrust(),DateTimeOffset.UtcNow,token);
            var prepared=await cache.EnsureRevisionAsync(new(grant.LeaseId,grant.CampaignId,grant.BatchId,grant.WorkUnitId,grant.ExtractorId,grant.ExecutionFamily,new WorkspaceRevisionKey(_tenantId,grant.WorkspaceId,grant.RevisionId),grant.AttemptNumber,grant.WorkspaceRevisionClosure!),DateTimeOffset.UtcNow,token);
            await using var revision=prepared.Lease;
            var directory=await PrepareDirectoryAsync(revision,token);
            entry=entry with{Stage="invoking"};_storage.Write(entry);
            result=await _executor.ExecuteAsync(directory,revision.Closure,grant,authority,_spool,authority.ExecutionToken);
        }
        catch(OperationCanceledException)when(!token.IsCancellationRequested&&authority.ExecutionToken.IsCancellationRequested)
        {return await ReconcileRejectionAsync(entry,authority,token);}
        await AuditAsync(entry,"invocation",result.Complete?"complete":"failed",result.ReturnedRecordCount,token,result);
        // A result that finished after the lease was lost is settled as a rejection, not delivered.
        if(authority.ExecutionToken.IsCancellationRequested&&!token.IsCancellationRequested)return await ReconcileRejectionAsync(entry,authority,token);
        if(!result.Complete){entry=entry with{Stage="failure-pending",FailureCode="invocation-failed"};_storage.Write(entry);return await SubmitFailureAsync(entry,token);}
        // A complete invocation must have sealed exactly the records it reports.
        var checkpoint=await _spool.ReadCheckpointAsync(Digest(entry),entry.Grant.AttemptNumber,token);
        if(checkpoint?.SealSha256 is null||checkpoint.RecordCount!=result.ReturnedRecordCount)throw Invalid();
        return await DeliverAsync(await StageAsync(entry,checkpoint,token),token);
    }
    /// <summary>A sealed checkpoint is staged only while its seal is spooled beside it.</summary>
    private async Task<DiscoveryRecoveryEntry> StageAsync(DiscoveryRecoveryEntry entry,EnterpriseDiscoveryResultCheckpoint sealedCheckpoint,CancellationToken token)
    {
        if(await _spool.ReadSealAsync(sealedCheckpoint.WorkInputSha256,entry.Grant.AttemptNumber,token) is null)throw Invalid();
        entry=entry with{Stage="staged",Result=sealedCheckpoint};_storage.Write(entry);return entry;
    }
    /// <summary>Delivers a staged result and, once it is accepted, reconciles its completion in the same cycle.</summary>
    private async Task<string> DeliverAsync(DiscoveryRecoveryEntry entry,CancellationToken token)
    {
        var delivered=await RecoverDeliveryAsync(entry,token);
        if(delivered!="awaiting-handoff")return delivered;
        return await ReconcileCompletionAsync(entry with{Stage="accepted"},token)??delivered;
    }
    private static string Digest(DiscoveryRecoveryEntry entry)=>EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(entry.Grant.Discovery!);
}
