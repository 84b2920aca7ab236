/*
 * Declares the repositories for the enterprise capture path: dispatching ready capture jobs,
 * claiming and renewing capture leases, accepting capture outcomes, reading a capture for a
 * consumer, and Discovery's operator decision on a capture. Lease and outcome members take an
 * authenticatedGeneration next to the request. Every member except the ready-dispatch listing
 * takes an OperationalAuditMutationContext. Each interface exposes IsConfigured but, unlike the
 * campaign contracts, no UnavailableReason.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Semantics.Execution;

public interface IEnterpriseCaptureDispatchRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Each listed job can go to DispatchCaptureAsync or DeferCaptureDispatchAsync, which take the
    /// same job type; deferral returns no result.
    /// </summary>
    Task<IReadOnlyList<EnterpriseCaptureDispatchJob>> ListReadyCaptureDispatchAsync(int take,CancellationToken token=default);
    Task<EnterpriseCaptureDispatchResult> DispatchCaptureAsync(EnterpriseCaptureDispatchJob job,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task DeferCaptureDispatchAsync(EnterpriseCaptureDispatchJob job,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Atomically claims captures and derives implementation material without trusting dispatch-only work.</summary>
public interface IEnterpriseCaptureLeaseRepository
{
    bool IsConfigured{get;}
    Task<EnterpriseCaptureClaimResult> ClaimCaptureAsync(EnterpriseCaptureClaimRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// Reading lease input takes the authenticated generation and an audit context just as the
    /// mutations do, so a caller needs both even to read.
    /// </summary>
    Task<EnterpriseCaptureLeaseInputResult> ReadCaptureLeaseInputAsync(EnterpriseCaptureLeaseRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseLeaseMutationResult> RenewCaptureLeaseAsync(EnterpriseCaptureLeaseRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseLeaseAuthorizationResult> AuthorizeCaptureLeaseAsync(EnterpriseCaptureLeaseRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Accepts terminal HTTP outcomes only when a running attempt authorizes the submitted node generation.</summary>
public interface IEnterpriseCaptureOutcomeRepository
{
    bool IsConfigured{get;}
    Task<EnterpriseCaptureOutcomeAcceptance> AcceptHttpCaptureAsync(EnterpriseHttpCaptureSubmission request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseCaptureOutcomeAcceptance> FailCaptureAsync(EnterpriseCaptureFailureRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// Reading an outcome takes the same generation and audit arguments as accepting or failing
    /// one.
    /// </summary>
    Task<EnterpriseCaptureOutcomeAcceptance> ReadCaptureOutcomeAsync(EnterpriseCaptureOutcomeReadRequest request,long authenticatedGeneration,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Reads one grant-bound capture through an exclusive barrier; no catalog token supplies bytes or trust.</summary>
public interface IEnterpriseCaptureConsumerRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Both consumer reads take an EnterpriseDiscoveryConsumerPolicy, the same type passed as
    /// currentConsumer to Discovery capture preview and admission.
    /// </summary>
    Task<EnterpriseCaptureConsumerStatus> ReadCaptureConsumerStatusAsync(EnterpriseCaptureConsumerSelection selection,EnterpriseDiscoveryConsumerPolicy policy,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseCaptureConsumerResult> ReadCaptureConsumerResultAsync(EnterpriseCaptureConsumerRead request,EnterpriseDiscoveryConsumerPolicy policy,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Owns the operator decision transaction for a capture result admitted by Discovery.</summary>
public interface IEnterpriseDiscoveryCaptureRepository
{
    bool IsConfigured{get;}
    Task<EnterpriseDiscoveryCaptureReview> PreviewDiscoveryCaptureAsync(EnterpriseDiscoveryCaptureSelection selection,EnterpriseDiscoveryConsumerPolicy currentConsumer,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryCaptureAdmissionReceipt> AdmitDiscoveryCaptureAsync(EnterpriseDiscoveryCaptureSelection selection,EnterpriseDiscoveryConsumerPolicy currentConsumer,string confirmation,string requestId,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// The receipt lookup takes the confirmation and request id given to admission, but no consumer
    /// policy.
    /// </summary>
    Task<EnterpriseDiscoveryCaptureReceiptLookup> ReadDiscoveryCaptureReceiptAsync(EnterpriseDiscoveryCaptureSelection selection,string confirmation,string requestId,OperationalAuditMutationContext audit,CancellationToken token=default);
}
