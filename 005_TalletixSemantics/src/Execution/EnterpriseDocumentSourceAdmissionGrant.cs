namespace Talletix.Semantics.Execution;

/// <summary>
/// Holder-private authority allowing one pair of registered capture and detail authorities for one
/// tenant/workspace selection.
/// </summary>
/// <remarks>
/// This grant is non-sensitive contract data, but its tenant/workspace selectors are not emitted by
/// formatting or debugger text. A host must construct it from already admitted selectors; it is not an
/// HTTP body type and not a unit of reusable authority.
/// </remarks>
public sealed record EnterpriseDocumentSourceAdmissionGrant(
    string TenantId,
    string WorkspaceId,
    string ProviderId,
    string DetailExtractorId)
{
    /// <summary>
    /// Each identity must pass the contract's identity check with a limit of 128.
    /// </summary>
    public bool IsValid =>
        EnterpriseDocumentProcessingContract.IsIdentity(TenantId, 128) &&
        EnterpriseDocumentProcessingContract.IsIdentity(WorkspaceId, 128) &&
        EnterpriseDocumentProcessingContract.IsIdentity(ProviderId, 128) &&
        EnterpriseDocumentProcessingContract.IsIdentity(DetailExtractorId, 128);

    /// <summary>
    /// Matches only when the grant itself is valid, the selection is non-null and valid, and all
    /// four identities are equal by ordinal comparison. A null or differing extractor id never
    /// matches.
    /// </summary>
    public bool Allows(EnterpriseDocumentCaptureSelection? selection, string? detailExtractorId) =>
        IsValid &&
        selection?.IsValid == true &&
        selection.TenantId == TenantId &&
        selection.WorkspaceId == WorkspaceId &&
        selection.ProviderId == ProviderId &&
        detailExtractorId == DetailExtractorId;

    /// <summary>
    /// Overrides the record-generated ToString, which would otherwise print all four identities;
    /// debugger text and string interpolation of the grant show only this fixed text.
    /// </summary>
    public override string ToString() => "Document source admission grant (identities omitted)";
}
