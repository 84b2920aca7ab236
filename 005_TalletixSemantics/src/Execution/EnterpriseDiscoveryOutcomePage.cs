using System.Collections.Generic;

namespace Talletix.Semantics.Execution;

/// <summary>Consumer-facing terminal proof for one source-carrying discovery record.</summary>
public sealed record EnterpriseDiscoveryRecordOutcome(
    string Ordinal, string PayloadSha256, string PlanSha256, string Outcome,
    string ProofSha256);

/// <summary>Lightweight manifest over exact terminal discovery payloads.</summary>
public sealed record EnterpriseDiscoveryOutcomePage(
    int SchemaVersion, string TransferSha256, string InputPageSha256,
    string FirstOrdinal, string NextOrdinal, string RecordCount,
    string? PreviousHeadSha256, IReadOnlyList<EnterpriseDiscoveryRecordOutcome> Outcomes,
    string PageSha256) {
    /// <summary>
    /// Keeps hashes and ordinals out of logs and debugger output.
    /// </summary>
    public override string ToString() => "Discovery outcome page (identities omitted)";
}
