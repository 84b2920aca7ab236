/*
 * Progress of one attempt's result chain, with an optional seal hash.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryResultCheckpoint(
    string WorkInputSha256,
    int AttemptNumber,
    long NextSequence,
    long RecordCount,
    string HeadSha256,
    string? SealSha256 = null);
