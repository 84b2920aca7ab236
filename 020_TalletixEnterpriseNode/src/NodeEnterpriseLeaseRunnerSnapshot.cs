namespace Talletix.Enterprise.Node;

/// <summary>
/// DTO snapshot of the current Enterprise lease runner state. Contains no lease tokens.
/// </summary>
public sealed record NodeEnterpriseLeaseRunnerSnapshot(
    bool Enabled,
    string ExecutionFamily,
    string ControlPlaneState,
    bool Running,
    bool Suspended,
    bool Accepting,
    bool Draining,
    bool LeaseActive,
    int LeaseCapacity,
    int ActiveLeaseCount,
    int CompletedCount,
    int FailedCount,
    int PendingCompletionCount,
    int RecoverableCompletionCount,
    DateTimeOffset? LastClaimAt,
    DateTimeOffset? LastCompletionAt,
    string? LastFailureCode);
