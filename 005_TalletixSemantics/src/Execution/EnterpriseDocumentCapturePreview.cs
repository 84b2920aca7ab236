namespace Talletix.Semantics.Execution;

/// <summary>
/// What admitting a document input would record; ConfirmationHash binds selection, detail
/// extractor and input, and admission must quote it.
/// </summary>
public sealed record EnterpriseDocumentCapturePreview(
    EnterpriseDocumentCaptureSelection Selection,
    string DetailExtractorId,
    EnterpriseDocumentInputIdentity Input,
    string ConfirmationHash);
