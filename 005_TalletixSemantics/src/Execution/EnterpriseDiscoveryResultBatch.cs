/*
 * One hash-chained batch of JSON result records for a work attempt.
 */
using System.Text.Json;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryResultBatch(
    string WorkInputSha256,
    int AttemptNumber,
    long Sequence,
    long FirstRecordOrdinal,
    string? PreviousSha256,
    IReadOnlyList<JsonElement> Records,
    string Sha256)
{
    /// <summary>
    /// Leaves out the records, so logging a batch prints no result content.
    /// </summary>
    public override string ToString() => "Discovery result batch (content omitted)";
}
