/*
 * Acknowledges one stored batch by its sequence, ordinal range start, count and hash.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryResultReceipt(
    string WorkInputSha256,
    int AttemptNumber,
    long Sequence,
    long FirstRecordOrdinal,
    int RecordCount,
    string Sha256);
