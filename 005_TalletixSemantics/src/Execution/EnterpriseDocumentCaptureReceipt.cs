namespace Talletix.Semantics.Execution;

/// <summary>The admitted input, for which detail extractor, when, and how long it is retained.</summary>
public sealed record EnterpriseDocumentCaptureReceipt(
    EnterpriseDocumentInputIdentity Input,
    string DetailExtractorId,
    DateTimeOffset CapturedAt,
    DateTimeOffset RetainUntil);
