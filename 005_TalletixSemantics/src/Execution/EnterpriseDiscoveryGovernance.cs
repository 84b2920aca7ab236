/*
 * Defines the records, storage-size arithmetic and repository contract that move discovery work
 * from a ready queue into staged revision records under an audit context. A caller lists ready
 * jobs, reads each job's preparation, then asks the repository to advance it and gets back a
 * status string, which the record helpers turn into flags. The route operations have default
 * interface bodies that report "unavailable" or an empty list, so an implementation may leave them
 * out. The unconfigured repository answers every core call with empty, null or "unavailable".
 */
using System.Text.Json.Serialization;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.WorkspaceRevisions;
namespace Talletix.Semantics.Execution;
public sealed record EnterpriseDiscoveryFailureAcceptance(
    string LeaseId,
    string WorkInputSha256,
    int AttemptNumber,
    string FailureSha256,
    string Status)
{
    /// <summary>
    /// True only for "accepted" and "replayed". It is derived from Status, so JsonIgnore leaves it
    /// out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool Accepted => Status is "accepted" or "replayed";
    /// <summary>
    /// Returns false for a null or invalid request. Otherwise it needs an exact match on lease,
    /// attempt, recomputed work-input hash and failure identity, and Status must be one of the six
    /// known outcomes.
    /// </summary>
    public bool Matches(EnterpriseDiscoveryFailureRequest request)
        => request?.IsValid == true
        && LeaseId == request.Lease.LeaseId
        && AttemptNumber == request.AttemptNumber
        && WorkInputSha256 == EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work)
        && FailureSha256 == request.ComputeIdentity()
        && Status is "accepted" or "replayed" or "lease-denied" or "result-present" or "conflict" or "unavailable";
    /// <summary>
    /// Keeps lease and hash values out of logs and string interpolation.
    /// </summary>
    public override string ToString() => "Discovery failure acceptance (identity omitted)";
}
public sealed record EnterpriseDiscoveryHandoffJob(
    WorkspaceRevisionKey Revision,
    string CampaignId,
    string WorkUnitId,
    int AttemptNumber,
    string WorkInputSha256,
    string PipelineSha256)
{
    public void Validate()
    {
        // The revision must pass its own validation and already equal its normalized form, so a
        // key that would normalize differently is rejected. Attempts count from 1.
        if (Revision is null || Revision.Validate().Count > 0 || Revision != Revision.Normalize()
            || AttemptNumber < 1)
            throw new ArgumentException("Invalid discovery handoff scope.");
        // Both identities are checked with a limit of 128.
        WorkspaceRevisionText.RequireIdentity(CampaignId, 128); WorkspaceRevisionText.RequireIdentity(WorkUnitId, 128);
        WorkspaceRevisionHash.RequireSha256(WorkInputSha256); WorkspaceRevisionHash.RequireSha256(PipelineSha256);
    }
    public override string ToString() => "Discovery handoff job (identity omitted)";
}
public sealed record EnterpriseDiscoveryHandoffPreparation(
    EnterpriseDiscoveryWorkBinding Work,
    WorkspaceDiscoveryRevisionStageRecord Stage)
{
    public override string ToString() => "Discovery handoff preparation (content omitted)";
}
public sealed record EnterpriseDiscoveryHandoffAdvance(
    string Status,
    int StagedRecords = 0)
{
    /// <summary>
    /// Only these three statuses count as progress. "unavailable" and any other value mean the job
    /// did not move.
    /// </summary>
    public bool Progressed => Status is "advanced" or "validated" or "prepared";
}
public static class EnterpriseDiscoveryHandoffLimits
{
    public const int MaximumReadyJobs = 8;
    public const int MaximumPagesPerJob = 4;
    public const int HeaderReservationBytes = 4096;
    public const int RecordOverheadBytes = 1024;
    /// <summary>
    /// Example: tenant "t1", workspace "w1", campaign "c" and work unit "u" give 6 UTF-8 bytes.
    /// Tripled that is 18, so the header budget is 4096 + 18 = 4114.
    /// </summary>
    public static long HeaderStorageBytes(EnterpriseDiscoveryWorkBinding work)
        => HeaderReservationBytes + ScopeStorageBytes(work.Revision, work.CampaignId, work.WorkUnitId);
    /// <summary>
    /// With the same scope and a 500-byte payload, the budget is 500 + 1024 + 18 = 1542.
    /// </summary>
    public static long RecordStorageBytes(EnterpriseDiscoveryHandoffJob job, int payloadLength)
        => payloadLength + RecordOverheadBytes + ScopeStorageBytes(
            job.Revision, job.CampaignId, job.WorkUnitId);
    /// <summary>
    /// Sums the UTF-8 byte counts of the four scope strings and triples the total. The 3L literal
    /// keeps the multiplication in long arithmetic.
    /// </summary>
    private static long ScopeStorageBytes(
        WorkspaceRevisionKey revision, string campaign, string work)
        => 3L * new[] {
            revision.TenantId, revision.WorkspaceId, campaign, work
        }.Sum(static text => System.Text.Encoding.UTF8.GetByteCount(text));
}

public interface IEnterpriseDiscoveryHandoffRepository
{
    /// <summary>
    /// False means the repository has no backing store, as in the unavailable implementation below.
    /// </summary>
    bool IsConfigured { get; }
    Task<IReadOnlyList<EnterpriseDiscoveryHandoffJob>> ListReadyDiscoveryHandoffsAsync(
        int take, CancellationToken token = default);
    Task<EnterpriseDiscoveryHandoffPreparation?> ReadDiscoveryHandoffPreparationAsync(
        EnterpriseDiscoveryHandoffJob job, CancellationToken token = default);
    Task<EnterpriseDiscoveryHandoffAdvance> AdvanceDiscoveryHandoffAsync(
        EnterpriseDiscoveryHandoffJob job, ReadOnlyMemory<byte>? payloadSchema,
        Talletix.Semantics.Audit.OperationalAuditMutationContext audit,
        CancellationToken token = default);

    /// <summary>
    /// The default reports "unavailable" together with the route's identity, so callers can still
    /// correlate the answer without any storage.
    /// </summary>
    public Task<EnterpriseDiscoveryHandoffRoutePreparation> PrepareDiscoveryHandoffRouteAsync(
        EnterpriseDiscoveryHandoffRoute route, string confirmation, string requestId,
        Talletix.Semantics.Audit.OperationalAuditMutationContext audit,
        CancellationToken token = default)
        => Task.FromResult(new EnterpriseDiscoveryHandoffRoutePreparation(
            "unavailable", EnterpriseDiscoveryHandoffRouting.Identity(route)));
    public Task<IReadOnlyList<EnterpriseDiscoveryHandoffRouteJob>> ListReadyDiscoveryHandoffRoutesAsync(
        int take, CancellationToken token = default)
        => Task.FromResult<IReadOnlyList<EnterpriseDiscoveryHandoffRouteJob>>(
            Array.Empty<EnterpriseDiscoveryHandoffRouteJob>());
    public Task<EnterpriseDiscoveryHandoffAdvance> AdvanceDiscoveryHandoffRouteAsync(
        EnterpriseDiscoveryHandoffRouteJob route,
        Talletix.Semantics.Audit.OperationalAuditMutationContext audit,
        CancellationToken token = default)
        => Task.FromResult(new EnterpriseDiscoveryHandoffAdvance("unavailable"));
    /// <summary>
    /// The default defers nothing and completes at once.
    /// </summary>
    public Task DeferDiscoveryHandoffRouteAsync(
        EnterpriseDiscoveryHandoffRouteJob route,
        Talletix.Semantics.Audit.OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.CompletedTask;
}
/// <summary>
/// Fallback implementation: nothing is listed, no preparation is found and every advance reports
/// "unavailable". The route members keep the interface defaults.
/// </summary>
public sealed class UnavailableEnterpriseDiscoveryHandoffRepository
    : IEnterpriseDiscoveryHandoffRepository
{
    public bool IsConfigured => false;
    public Task<IReadOnlyList<EnterpriseDiscoveryHandoffJob>> ListReadyDiscoveryHandoffsAsync(
        int take, CancellationToken token = default)
        => Task.FromResult<IReadOnlyList<EnterpriseDiscoveryHandoffJob>>(
            Array.Empty<EnterpriseDiscoveryHandoffJob>());
    public Task<EnterpriseDiscoveryHandoffPreparation?> ReadDiscoveryHandoffPreparationAsync(
        EnterpriseDiscoveryHandoffJob job, CancellationToken token = default)
        => Task.FromResult<EnterpriseDiscoveryHandoffPreparation?>(null);
    public Task<EnterpriseDiscoveryHandoffAdvance> AdvanceDiscoveryHandoffAsync(
        EnterpriseDiscoveryHandoffJob job, ReadOnlyMemory<byte>? payloadSchema,
        Talletix.Semantics.Audit.OperationalAuditMutationContext audit,
        CancellationToken token = default)
        => Task.FromResult(new EnterpriseDiscoveryHandoffAdvance("unavailable"));
}
public sealed record EnterpriseDiscoveryCaptureRoute(
    string TargetDomain,
    IReadOnlyList<string> AllowedDomains,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? PublicQueryRules = null)
{
    /// <summary>
    /// Hides the domain lists from logs.
    /// </summary>
    public override string ToString() => "Discovery capture route (domains omitted)";
}
