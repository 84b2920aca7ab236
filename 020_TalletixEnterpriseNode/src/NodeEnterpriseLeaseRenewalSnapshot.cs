namespace Talletix.Enterprise.Node;

/// <summary>Credential-free renewal outcome of one claimed lease.</summary>
internal sealed record NodeEnterpriseLeaseRenewalSnapshot(bool Valid, DateTimeOffset ExpiresAt, string? FailureCode);
