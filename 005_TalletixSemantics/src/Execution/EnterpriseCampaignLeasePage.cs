namespace Talletix.Semantics.Execution;

/// <summary>The leases granted to one node by one acquire; GrantedCount equals Leases.Count.</summary>
public sealed record EnterpriseCampaignLeasePage(string TenantId, string NodeId, int GrantedCount, IReadOnlyList<EnterpriseLeaseGrant> Leases);
