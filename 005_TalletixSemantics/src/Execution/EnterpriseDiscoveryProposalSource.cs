/*
 * Pairs a handoff job and its preparation with a SHA-256 seal string and a numeric record count.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryProposalSource(
    EnterpriseDiscoveryHandoffJob Job,
    string SealSha256,
    long RecordCount,
    EnterpriseDiscoveryHandoffPreparation Preparation)
{
    /// <summary>
    /// Replaces the record's generated ToString so formatting prints fixed text, not the member
    /// values.
    /// </summary>
    public override string ToString() => "Discovery proposal source (bindings omitted)";
}
