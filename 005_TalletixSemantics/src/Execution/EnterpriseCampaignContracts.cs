/*
 * Declares the request and response records for campaign creation, status, inventory, and node
 * control. Campaign messages are keyed by WorkspaceRevisionKey and CampaignId, and node messages
 * by EnterpriseNodeInventoryKey. Most audited operations come as a preview, request and result
 * triple. Every result reports Accepted with a nullable FailureCode, and optionally the new state.
 * Inventories are paged with a Cursor and Take.
 */
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

// Messages of the campaign coordinator, node inventory, governance and dispatch control. Each
// audited change is previewed first; the preview's ConfirmationSha256 must come back in the
// request, so the change applied is the change reviewed.

/// <summary>A created campaign; IdempotentReplay is true when the same request had created it before.</summary>
public sealed record EnterpriseCampaignRecord(WorkspaceRevisionKey Key, string CampaignId, string Kind, string State, int WorkUnitCount, DateTimeOffset CreatedAt, bool IdempotentReplay);

/// <summary>Work-unit counts of one campaign by state, with its dispatch state.</summary>
public sealed record EnterpriseCampaignStatus(WorkspaceRevisionKey Key, string CampaignId, string State, string DispatchState,
    int Pending, int Leased, int Succeeded, int Failed, int Cancelled);

/// <summary>
/// The preview reports how many work units could be cancelled; the request adds a ReasonCode and
/// quotes the preview's digest.
/// </summary>
public sealed record EnterpriseCampaignCancelPreview(WorkspaceRevisionKey Key, string CampaignId, string State, int CancellableWorkUnits, string ConfirmationSha256);
public sealed record EnterpriseCampaignCancelRequest(WorkspaceRevisionKey Key, string CampaignId, string ReasonCode, string ConfirmationSha256);
public sealed record EnterpriseCampaignCancelResult(bool Accepted, string? FailureCode, EnterpriseCampaignStatus? Status);

/// <summary>
/// Action selects the dispatch change, and the preview reports the CurrentState it would change
/// from.
/// </summary>
public sealed record EnterpriseCampaignDispatchControlPreview(WorkspaceRevisionKey Key, string CampaignId, string Action, string CurrentState, string ConfirmationSha256);
public sealed record EnterpriseCampaignDispatchControlRequest(WorkspaceRevisionKey Key, string CampaignId, string Action, string ConfirmationSha256);
public sealed record EnterpriseCampaignDispatchControlResult(bool Accepted, string? FailureCode, string? DispatchState);

/// <summary>
/// The preview lists the requested WorkUnitIds apart from those it reports as retryable. The result
/// names the ids that were actually retried.
/// </summary>
public sealed record EnterpriseCampaignWorkRetryPreview(WorkspaceRevisionKey Key, string CampaignId, IReadOnlyList<string> WorkUnitIds, IReadOnlyList<string> RetryableWorkUnitIds, string ConfirmationSha256);
public sealed record EnterpriseCampaignWorkRetryRequest(WorkspaceRevisionKey Key, string CampaignId, IReadOnlyList<string> WorkUnitIds, string ConfirmationSha256);
public sealed record EnterpriseCampaignWorkRetryResult(bool Accepted, string? FailureCode, IReadOnlyList<string> RetriedWorkUnitIds);

/// <summary>
/// Unlike retry, the preview already carries the Action and ReasonCode, so both feed into what the
/// confirmation covers.
/// </summary>
public sealed record EnterpriseCampaignWorkDispositionPreview(WorkspaceRevisionKey Key, string CampaignId, string Action, IReadOnlyList<string> WorkUnitIds, string ReasonCode, string ConfirmationSha256);
public sealed record EnterpriseCampaignWorkDispositionRequest(WorkspaceRevisionKey Key, string CampaignId, string Action, IReadOnlyList<string> WorkUnitIds, string ReasonCode, string ConfirmationSha256);
public sealed record EnterpriseCampaignWorkDispositionResult(bool Accepted, string? FailureCode, IReadOnlyList<string> AffectedWorkUnitIds);

/// <summary>
/// A revocation names one LeaseId; the result carries only Accepted and a FailureCode.
/// </summary>
public sealed record EnterpriseCampaignLeaseRevocationPreview(WorkspaceRevisionKey Key, string CampaignId, string LeaseId, string State, string ConfirmationSha256);
public sealed record EnterpriseCampaignLeaseRevocationRequest(WorkspaceRevisionKey Key, string CampaignId, string LeaseId, string ReasonCode, string ConfirmationSha256);
public sealed record EnterpriseCampaignLeaseRevocationResult(bool Accepted, string? FailureCode);

/// <summary>One tenant's campaigns in one workspace, a page at a time.</summary>
public sealed record EnterpriseCampaignInventoryQuery(string TenantId, string WorkspaceId, string? Cursor = null, int Take = 50);
/// <summary>
/// A page holds its Items and a nullable NextCursor, and Take defaults to 50 in the query.
/// </summary>
public sealed record EnterpriseCampaignInventoryPage(IReadOnlyList<EnterpriseCampaignStatus> Items, string? NextCursor);

/// <summary>Names one enrolled node of a tenant.</summary>
public sealed record EnterpriseNodeInventoryKey(string TenantId, string NodeId);
/// <summary>
/// Node inventory is scoped by tenant only, not by workspace.
/// </summary>
public sealed record EnterpriseNodeInventoryQuery(string TenantId, string? Cursor = null, int Take = 50);
/// <summary>
/// LastHeartbeatAt is nullable, and ActiveLeases counts the node's current leases.
/// </summary>
public sealed record EnterpriseNodeInventoryItem(EnterpriseNodeInventoryKey Key, string State, string DispatchState, IReadOnlyList<string> Capabilities, DateTimeOffset? LastHeartbeatAt, int ActiveLeases);
public sealed record EnterpriseNodeInventoryPage(IReadOnlyList<EnterpriseNodeInventoryItem> Items, string? NextCursor);

/// <summary>
/// Governance actions on a node require a ReasonCode; the result reports the node's resulting
/// State.
/// </summary>
public sealed record EnterpriseNodeGovernancePreview(EnterpriseNodeInventoryKey Key, string Action, string CurrentState, string ConfirmationSha256);
public sealed record EnterpriseNodeGovernanceRequest(EnterpriseNodeInventoryKey Key, string Action, string ReasonCode, string ConfirmationSha256);
public sealed record EnterpriseNodeGovernanceResult(bool Accepted, string? FailureCode, string? State);

/// <summary>
/// Node dispatch control mirrors campaign dispatch control but is keyed by node, with no
/// ReasonCode.
/// </summary>
public sealed record EnterpriseNodeDispatchControlPreview(EnterpriseNodeInventoryKey Key, string Action, string CurrentState, string ConfirmationSha256);
public sealed record EnterpriseNodeDispatchControlRequest(EnterpriseNodeInventoryKey Key, string Action, string ConfirmationSha256);
public sealed record EnterpriseNodeDispatchControlResult(bool Accepted, string? FailureCode, string? DispatchState);
