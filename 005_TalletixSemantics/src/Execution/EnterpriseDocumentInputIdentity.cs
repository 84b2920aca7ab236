namespace Talletix.Semantics.Execution;

/// <summary>The exact bytes of one document input, named by hash, length and media type.</summary>
public sealed record EnterpriseDocumentInputIdentity(string Sha256, long Length, string MediaType);
