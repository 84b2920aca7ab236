namespace Talletix.Semantics.Execution;

/// <summary>A checked document input: its preview and its content.</summary>
public sealed record EnterpriseDocumentInput(EnterpriseDocumentCapturePreview Preview, byte[] Content);
