namespace Talletix.Enterprise.Node;

/// <summary>The admission gate at one moment: open, draining, suspended for the process, and its active runs.</summary>
internal sealed record NodeEnterpriseLeaseExecutionControlSnapshot(bool Accepting, bool Draining, bool Suspended, int ActiveCount);
