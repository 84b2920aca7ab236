/*
 * Declares the repositories for the Discovery path. They cover lease renewal and failure, result
 * acceptance, routing policy and recurring jobs, outcome reconciliation, transfer of routed
 * results to a consumer grant, scheduling, delivery recovery and retained failures. Depending on
 * the stage, work is addressed by WorkspaceRevisionKey, by tenant and workspace strings, by an
 * EnterpriseDiscoveryRouteScope or by an EnterpriseDiscoveryConsumerGrant. Operator mutations on
 * routing and transfers take a confirmation string and request id alongside the audit context.
 * Background routing and scheduling work is listed with a take count, then advanced or dispatched,
 * or else deferred. Each interface exposes IsConfigured only.
 */
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Renewal, failure and completion reads all take an audit context. Unlike the capture lease
/// repository, no separate generation argument is passed.
/// </summary>
public interface IEnterpriseDiscoveryLeaseRepository
{
    bool IsConfigured{get;}
    Task<EnterpriseLeaseMutationResult> RenewDiscoveryLeaseAsync(EnterpriseDiscoveryLeaseRenewalRequest request,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryFailureAcceptance> FailDiscoveryLeaseAsync(EnterpriseDiscoveryFailureRequest request,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryCompletionReceipt> ReadDiscoveryCompletionAsync(EnterpriseDiscoveryCompletionRequest request,OperationalAuditMutationContext audit,CancellationToken token=default);
}
public interface IEnterpriseDiscoveryResultRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Acceptance receives the result schemas as a separate argument rather than inside the
    /// submission.
    /// </summary>
    Task<EnterpriseDiscoveryResultAcceptance> AcceptDiscoveryResultAsync(EnterpriseDiscoveryResultSubmission request,EnterpriseDiscoveryResultSchemas schemas,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// A batch is addressed by campaign, work unit, attempt number and sequence within the
    /// revision, and reading it takes no audit context.
    /// </summary>
    Task<EnterpriseDiscoveryResultBatch> ReadDiscoveryResultBatchAsync(WorkspaceRevisionKey revision,string campaignId,string workUnitId,int attemptNumber,long sequence,CancellationToken token=default);
}
public interface IEnterpriseDiscoveryRoutingRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Routing sources are listed per tenant and workspace by a nullable cursor. The policy and
    /// source reads below are pinned to a WorkspaceRevisionKey and extractor.
    /// </summary>
    Task<EnterpriseDiscoveryRoutingPage> ListRoutingSourcesAsync(string tenant,string workspace,EnterpriseDiscoveryRoutingCursor? after,CancellationToken token=default);
    Task<EnterpriseDiscoveryRoutingPolicy> ReadRoutingRequestPolicyAsync(WorkspaceRevisionKey revision,string extractor,string requestId,CancellationToken token=default);
    Task<EnterpriseDiscoveryRoutingSource> ReadRoutingSourceAsync(WorkspaceRevisionKey revision,string extractor,CancellationToken token=default);
    Task<EnterpriseDiscoveryRoutingPolicyView> ReadRoutingPolicyAsync(WorkspaceRevisionKey revision,string extractor,CancellationToken token=default);
    /// <summary>
    /// Enabling takes a nullable expectedVersion while disabling requires one, so enabling can be
    /// requested with no prior version. Both take a confirmation and request id.
    /// </summary>
    Task<EnterpriseDiscoveryRoutingMutation> EnableRoutingPolicyAsync(EnterpriseDiscoveryRoutingPolicy policy,EnterpriseDiscoveryConsumerPolicy currentConsumer,string? expectedVersion,string confirmation,string requestId,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryRoutingMutation> DisableRoutingPolicyAsync(WorkspaceRevisionKey revision,string extractor,string expectedVersion,string confirmation,string requestId,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<IReadOnlyList<EnterpriseDiscoveryRecurringJob>> ListRecurringDiscoveryJobsAsync(int take,CancellationToken token=default);
    /// <summary>
    /// Recurring jobs are listed as EnterpriseDiscoveryRecurringJob, but advancing and deferring
    /// take an EnterpriseDiscoveryHandoffJob, so a caller must turn the listed job into a handoff
    /// job before either call.
    /// </summary>
    Task<EnterpriseDiscoveryRoutingAdvance> AdvanceRecurringDiscoveryAsync(EnterpriseDiscoveryHandoffJob job,EnterpriseDiscoveryConsumerPolicy currentConsumer,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task DeferRecurringDiscoveryAsync(EnterpriseDiscoveryHandoffJob job,OperationalAuditMutationContext audit,CancellationToken token=default);
}
public interface IEnterpriseDiscoveryReconciliationRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Binds a selected handoff route job, a consumer grant and one outcome page in a single
    /// audited call.
    /// </summary>
    Task<EnterpriseDiscoveryOutcomeReceipt> AcceptDiscoveryOutcomesAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,EnterpriseDiscoveryOutcomePage page,OperationalAuditMutationContext audit,CancellationToken token=default);
}
public interface IEnterpriseDiscoveryTransferRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Attempts are paged by a nullable typed cursor, while routes and pending transfers are paged
    /// by a nullable string.
    /// </summary>
    Task<EnterpriseDiscoveryAttemptPage> ListDiscoveryAttemptsAsync(string tenant,string workspace,string campaign,EnterpriseDiscoveryAttemptCursor? after,CancellationToken token=default);
    Task<EnterpriseDiscoveryProposalSource> ReadDiscoveryProposalSourceAsync(EnterpriseDiscoveryRouteScope scope,CancellationToken token=default);
    Task<EnterpriseDiscoveryRoutePage> ListDiscoveryRoutesAsync(EnterpriseDiscoveryRouteScope scope,string? after,CancellationToken token=default);
    /// <summary>
    /// Route review and transfer resolution pick one item by its SHA-256 string within a scope or a
    /// grant.
    /// </summary>
    Task<EnterpriseDiscoveryRouteReview> ReadDiscoveryRouteReviewAsync(EnterpriseDiscoveryRouteScope scope,string routeSha256,CancellationToken token=default);
    Task<EnterpriseDiscoveryTransferList> ListPendingDiscoveryTransfersAsync(EnterpriseDiscoveryConsumerGrant grant,string? after,CancellationToken token=default);
    Task<EnterpriseDiscoveryHandoffRoute> ResolveDiscoveryTransferAsync(EnterpriseDiscoveryConsumerGrant grant,string transferSha256,CancellationToken token=default);
    Task<EnterpriseDiscoveryTransferPreview> PreviewDiscoveryTransferAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,CancellationToken token=default);
    /// <summary>
    /// Activation takes the same selected job and grant as the preview, plus a confirmation,
    /// request id and audit context.
    /// </summary>
    Task<EnterpriseDiscoveryTransferResult> ActivateDiscoveryTransferAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,string confirmation,string requestId,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryTransferPage> ReadDiscoveryTransferPageAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,long firstOrdinal,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// A receipt names its page by the same firstOrdinal used to read it plus the page's SHA-256,
    /// so the ordinal passed here must match the page being acknowledged.
    /// </summary>
    Task<EnterpriseDiscoveryTransferReceipt> AcceptDiscoveryTransferReceiptAsync(EnterpriseDiscoveryHandoffRouteJob selected,EnterpriseDiscoveryConsumerGrant grant,long firstOrdinal,string pageSha256,OperationalAuditMutationContext audit,CancellationToken token=default);
}
public interface IEnterpriseDiscoveryScheduleRepository
{
    bool IsConfigured{get;}
    Task<EnterpriseDiscoveryScheduleSourcePage> ListDiscoveryScheduleSourcesAsync(string tenant,string workspace,EnterpriseDiscoveryScheduleSourceCursor? after,CancellationToken token=default);
    Task<EnterpriseDiscoveryScheduleHistoryPage> ListDiscoveryScheduleHistoryAsync(string tenant,string workspace,string extractor,EnterpriseDiscoveryScheduleHistoryCursor? after,CancellationToken token=default);
    /// <summary>
    /// Both existence checks take no audit context and return only true or false.
    /// </summary>
    Task<bool> HasDiscoveryScheduleRequestAsync(string tenant,string workspace,string requestId,CancellationToken token=default);
    Task<bool> HasOpenDiscoverySourceAsync(string tenant,string workspace,string extractor,CancellationToken token=default);
    Task<EnterpriseDiscoveryScheduleView> ReadDiscoveryScheduleAsync(string tenant,string workspace,string extractor,CancellationToken token=default);
    /// <summary>
    /// A decision carries a prepared EnterpriseCampaignCreateRequest, the type CreateCampaignAsync
    /// takes, and due schedules are dispatched with one too. Schedule paths therefore build a
    /// campaign creation request before calling in.
    /// </summary>
    Task<EnterpriseDiscoveryScheduleReceipt> DecideDiscoveryScheduleAsync(EnterpriseDiscoveryScheduleCommand command,EnterpriseCampaignCreateRequest preparedReview,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryScheduleDecisionReview> ReviewDiscoveryScheduleDecisionAsync(EnterpriseDiscoveryScheduleCommand command,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// Review and retirement both return an EnterpriseDiscoveryScheduleDecisionReview and both take
    /// an audit context.
    /// </summary>
    Task<EnterpriseDiscoveryScheduleDecisionReview> RetireDiscoveryScheduleDecisionAsync(EnterpriseDiscoveryScheduleRetirementCommand command,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// Due jobs come back as EnterpriseDiscoveryScheduleJob, the type that dispatch and deferral
    /// accept.
    /// </summary>
    Task<IReadOnlyList<EnterpriseDiscoveryScheduleJob>> ListDueDiscoverySchedulesAsync(int take,CancellationToken token=default);
    Task<EnterpriseDiscoveryScheduleDispatch> DispatchDiscoveryScheduleAsync(EnterpriseDiscoveryScheduleJob job,EnterpriseCampaignCreateRequest prepared,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task DeferDiscoveryScheduleAsync(EnterpriseDiscoveryScheduleJob job,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Owns the pinned transaction-local Discovery receiver and shared result replay ledger.</summary>
public interface IEnterpriseDiscoveryDeliveryRecoveryRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Offering recovery and accepting a recovered result take the node generation as a separate
    /// argument. Review and decision are addressed by route scope, and only the review takes no
    /// audit context.
    /// </summary>
    Task<EnterpriseDiscoveryDeliveryRecoveryAcceptance> OfferDiscoveryDeliveryRecoveryAsync(long nodeGeneration,EnterpriseDiscoveryDeliveryRecoveryOffer offer,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryDeliveryRecoveryReview> ReviewDiscoveryDeliveryRecoveryAsync(EnterpriseDiscoveryRouteScope scope,EnterpriseDiscoveryDeliveryRecoveryAction selection,CancellationToken token=default);
    Task<EnterpriseDiscoveryDeliveryRecoveryDecision> DecideDiscoveryDeliveryRecoveryAsync(EnterpriseDiscoveryRouteScope scope,EnterpriseDiscoveryDeliveryRecoveryCommand command,OperationalAuditMutationContext audit,CancellationToken token=default);
    /// <summary>
    /// Recovered results take the same schemas argument and return the same acceptance type as
    /// results sent through AcceptDiscoveryResultAsync.
    /// </summary>
    Task<EnterpriseDiscoveryResultAcceptance> AcceptRecoveredDiscoveryResultAsync(long nodeGeneration,EnterpriseDiscoveryDeliveryRecoverySubmission submission,EnterpriseDiscoveryResultSchemas schemas,OperationalAuditMutationContext audit,CancellationToken token=default);
}

/// <summary>Accepts one receiver-retained Discovery outcome without weakening the active result surface.</summary>
public interface IEnterpriseDiscoveryRetainedFailureRepository
{
    bool IsConfigured{get;}
    /// <summary>
    /// Review and decision work within a route scope. The read instead takes a node generation and
    /// the same completion request type as ReadDiscoveryCompletionAsync.
    /// </summary>
    Task<EnterpriseDiscoveryRetainedFailureReview> ReviewDiscoveryRetainedFailureAsync(EnterpriseDiscoveryRouteScope scope,EnterpriseDiscoveryRetainedFailureSelection selection,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryRetainedFailureReceipt> DecideDiscoveryRetainedFailureAsync(EnterpriseDiscoveryRouteScope scope,EnterpriseDiscoveryRetainedFailureCommand command,OperationalAuditMutationContext audit,CancellationToken token=default);
    Task<EnterpriseDiscoveryRetainedFailureReadResult> ReadDiscoveryRetainedFailureAsync(long nodeGeneration,EnterpriseDiscoveryCompletionRequest request,OperationalAuditMutationContext audit,CancellationToken token=default);
}
