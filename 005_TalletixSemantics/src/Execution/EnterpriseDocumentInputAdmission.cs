namespace Talletix.Semantics.Execution;

/// <summary>Admits a submission whose preview was confirmed; IdempotencyKey makes a retry replay.</summary>
public sealed record EnterpriseDocumentInputAdmission(
    EnterpriseDocumentInputSubmission Submission,
    string ConfirmationHash,
    string IdempotencyKey);
