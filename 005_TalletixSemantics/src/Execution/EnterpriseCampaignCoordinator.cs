/*
 * Declares text codes for rejecting an extractor revision as work, and the contracts for
 * coordinating enterprise campaigns, listing and governing nodes, controlling node dispatch and
 * listing campaigns. Every interface exposes IsConfigured and UnavailableReason beside its
 * asynchronous members. Campaign, node governance and node dispatch controls pair a Preview method
 * with a mutating method. The Preview method takes the target and selection as plain arguments and
 * no audit context. The mutating method takes a request object and an
 * OperationalAuditMutationContext. Every asynchronous member takes an optional CancellationToken.
 */
using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;
/// <summary>
/// Each code is a const, so its value is copied into every assembly that references it, and
/// changing a value means rebuilding those assemblies.
/// </summary>
public static class ExtractorRevisionWorkQualificationFailureCodes
{
 public const string WorkCapabilityContractMissing="work-capability-contract-missing";
 public const string ExtractorNotFound="extractor-not-found";
 public const string ExtractorRevisionInvalid="extractor-revision-invalid";
 public const string ExtractorNotCertifiable="extractor-not-certifiable";
 public const string ImplementationUnavailable="implementation-unavailable";
 public const string LinkedCapabilityMismatch="linked-capability-mismatch";
 public const string LinkedDataProductNotEnabled="linked-data-product-not-enabled";
 public const string ExecutionFamilyMismatch="execution-family-mismatch";
 public const string TargetDomainMismatch="target-domain-mismatch";
 public const string ExtractorRevisionNotSigned="extractor-revision-not-signed";
 public const string LinkedPlanningNotFound="linked-planning-not-found";
 public const string LinkedPlanningInvalid="linked-planning-invalid";
 public const string LinkedPlanningNotReady="linked-planning-not-ready";
 /// <summary>
 /// The value has "execution" between "discovery" and "contract", which the identifier omits, so a
 /// lookup built from the identifier's words will not find this value.
 /// </summary>
 public const string DiscoveryContractRequired="discovery-execution-contract-required";
}
/// <summary>Coordinates enterprise execution.  It still leaves extraction, review, commit, evidence, and certificate publication separate.</summary>
public interface IEnterpriseCampaignCoordinator
{
 /// <summary>Indicates whether a datasource can provide generation-fenced enterprise control replay.</summary>
 bool IsConfigured{get;}
 string UnavailableReason{get;}
 /// <summary>
 /// The three flags are separate. Campaign creation, campaign controls and node execution mutations
 /// may differ in whether their outcome audit is transactional, so check the flag for the operation
 /// at hand rather than one flag for all.
 /// </summary>
 bool SupportsTransactionalCampaignCreationOutcomeAudit{get;}
 bool SupportsTransactionalCampaignControlOutcomeAudit{get;}
 bool SupportsTransactionalNodeExecutionMutationOutcomeAudit{get;}
 /// <summary>
 /// The enrollment generation is passed beside the heartbeat, not inside it.
 /// </summary>
 Task<EnterpriseNodeRecord> RecordNodeHeartbeatAsync(EnterpriseNodeHeartbeat heartbeat,long enrollmentGeneration,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignRecord> CreateCampaignAsync(EnterpriseCampaignCreateRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 /// <summary>
 /// A single acquire request yields an EnterpriseCampaignLeasePage rather than one lease.
 /// </summary>
 Task<EnterpriseCampaignLeasePage> AcquireLeasesAsync(EnterpriseLeaseAcquireRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 /// <summary>
 /// Anything a control can select must appear both here, as plain arguments, and in the request
 /// type of its mutating counterpart, so changing a selection means changing both signatures.
 /// </summary>
 Task<EnterpriseCampaignCancelPreview> PreviewCancelCampaignAsync(WorkspaceRevisionKey key,string campaignId,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignCancelResult> CancelCampaignAsync(EnterpriseCampaignCancelRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignDispatchControlPreview> PreviewCampaignDispatchControlAsync(WorkspaceRevisionKey key,string campaignId,string action,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignDispatchControlResult> ControlCampaignDispatchAsync(EnterpriseCampaignDispatchControlRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignWorkRetryPreview> PreviewCampaignWorkRetryAsync(WorkspaceRevisionKey key,string campaignId,IReadOnlyList<string> workUnitIds,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignWorkRetryResult> RetryCampaignWorkAsync(EnterpriseCampaignWorkRetryRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 /// <summary>
 /// A disposition preview needs the action and reason code as well as the work unit ids.
 /// </summary>
 Task<EnterpriseCampaignWorkDispositionPreview> PreviewCampaignWorkDispositionAsync(WorkspaceRevisionKey key,string campaignId,string action,IReadOnlyList<string> workUnitIds,string reasonCode,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignWorkDispositionResult> ApplyCampaignWorkDispositionAsync(EnterpriseCampaignWorkDispositionRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignLeaseRevocationPreview> PreviewCampaignLeaseRevocationAsync(WorkspaceRevisionKey key,string campaignId,string leaseId,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignLeaseRevocationResult> RevokeCampaignLeaseAsync(EnterpriseCampaignLeaseRevocationRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseLeaseMutationResult> HeartbeatLeaseAsync(EnterpriseLeaseHeartbeatRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 Task<EnterpriseLeaseMutationResult> CompleteLeaseAsync(EnterpriseLeaseCompletionRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
 /// <summary>
 /// Lease authorization takes no audit context, unlike lease heartbeat and completion above it.
 /// </summary>
 Task<EnterpriseLeaseAuthorizationResult> AuthorizeActiveLeaseAsync(EnterpriseLeaseAuthorizationRequest request,CancellationToken cancellationToken=default);
 /// <summary>
 /// Looks status up by WorkspaceRevisionKey. Campaign inventory returns the same
 /// EnterpriseCampaignStatus type from tenant, workspace and campaign strings with no revision.
 /// </summary>
 Task<EnterpriseCampaignStatus> GetCampaignStatusAsync(WorkspaceRevisionKey key,string campaignId,CancellationToken cancellationToken=default);
}
public interface IEnterpriseNodeInventory
{
 bool IsConfigured{get;}
 string UnavailableReason{get;}
 Task<EnterpriseNodeInventoryPage> ListAsync(EnterpriseNodeInventoryQuery query,CancellationToken cancellationToken=default);
 Task<EnterpriseNodeInventoryItem> GetAsync(EnterpriseNodeInventoryKey key,CancellationToken cancellationToken=default);
}
/// <summary>
/// Addresses a node by the same EnterpriseNodeInventoryKey used for inventory lookup, with an
/// action string naming the governance step to preview or apply.
/// </summary>
public interface IEnterpriseNodeGovernance
{
 bool IsConfigured{get;}
 string UnavailableReason{get;}
 bool SupportsTransactionalOutcomeAudit{get;}
 Task<EnterpriseNodeGovernancePreview> PreviewGovernanceAsync(EnterpriseNodeInventoryKey key,string action,CancellationToken cancellationToken=default);
 Task<EnterpriseNodeGovernanceResult> GovernAsync(EnterpriseNodeGovernanceRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
}
/// <summary>
/// Has the same shape as node governance, with its own SupportsTransactionalOutcomeAudit flag that
/// must be checked separately.
/// </summary>
public interface IEnterpriseNodeDispatchControl
{
 bool IsConfigured{get;}
 string UnavailableReason{get;}
 bool SupportsTransactionalOutcomeAudit{get;}
 Task<EnterpriseNodeDispatchControlPreview> PreviewAsync(EnterpriseNodeInventoryKey key,string action,CancellationToken cancellationToken=default);
 Task<EnterpriseNodeDispatchControlResult> ControlAsync(EnterpriseNodeDispatchControlRequest request,OperationalAuditMutationContext auditContext,CancellationToken cancellationToken=default);
}
public interface IEnterpriseCampaignInventory
{
 bool IsConfigured{get;}
 string UnavailableReason{get;}
 Task<EnterpriseCampaignInventoryPage> ListAsync(EnterpriseCampaignInventoryQuery query,CancellationToken cancellationToken=default);
 Task<EnterpriseCampaignStatus> GetAsync(string tenantId,string workspaceId,string campaignId,CancellationToken cancellationToken=default);
}
