/*
 * Carries a delivery status string, submitted packet count and acknowledged record total.
 */
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
namespace Talletix.Enterprise.DiscoveryWorker;

public sealed record DiscoveryResultDeliveryOutcome(
    string Status,int PacketsSubmitted,long AcknowledgedRecords);
