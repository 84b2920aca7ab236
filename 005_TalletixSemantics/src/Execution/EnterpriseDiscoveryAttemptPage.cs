/*
 * Holds one page of attempt summaries for a campaign scope, with an optional cursor that defaults
 * to null.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryAttemptPage(
    int SchemaVersion,
    EnterpriseDiscoveryCampaignScope Scope,
    IReadOnlyList<EnterpriseDiscoveryAttemptSummary> Attempts,
    EnterpriseDiscoveryAttemptCursor? NextCursor = null);
