namespace Talletix.Semantics.Execution;

/// <summary>Whether an admission was accepted, with its receipt.</summary>
public sealed record EnterpriseDocumentCaptureOutcome(bool Accepted, EnterpriseDocumentCaptureReceipt Receipt);
