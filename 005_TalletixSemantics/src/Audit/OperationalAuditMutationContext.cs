namespace Talletix.Semantics.Audit;

/// <summary>Who asked for a mutation and from where, carried into the audit trail of every store write.</summary>
public sealed record OperationalAuditMutationContext(string Source, string? Actor = null, string? SessionId = null);
