namespace Talletix.Enterprise.Node;

/// <summary>
/// How one claimed lease ended. Executed is true only when the control plane accepted its
/// completion; a SuppressionCode means the worker suspended lease execution instead of reporting.
/// </summary>
internal sealed record NodeEnterpriseLeaseWorkerOutcome(
    bool Executed,
    bool ExecutionSucceeded,
    string? FailureCode,
    string? SuppressionCode);
