/*
 * Holds the records for previewing and admitting a discovery capture, and a repository that
 * reports itself as not configured. A selection checks its identifiers, transfer hash, ordinal and
 * resource limits, then derives a digest identity from all of its fields. The unavailable
 * repository answers previews and admissions with an "unavailable" status but throws on receipt
 * reads.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryCaptureSelection(
    string TenantId,
    string WorkspaceId,
    string ConsumerId,
    string TransferSha256,
    string Ordinal,
    int MaximumResponseBytes,
    int TimeoutMilliseconds,
    int MaximumRedirects)
{
    public void Validate()
    {
        // The tenant, workspace and consumer identifiers are each checked against the same length
        // limit of 128.
        foreach (var value in new[] { TenantId, WorkspaceId, ConsumerId })
            Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionText.RequireIdentity(value, 128);
        Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionHash.RequireSha256(TransferSha256);
        EnterpriseDiscoveryTransferContract.Position(Ordinal);
        // The accepted ranges are 1 to 4,194,304 response bytes, 1 to 60,000 ms of timeout, and 0
        // to 5 redirects, so zero redirects is allowed.
        if (MaximumResponseBytes is < 1 or > 4_194_304 ||
            TimeoutMilliseconds is < 1 or > 60_000 ||
            MaximumRedirects is < 0 or > 5) throw new ArgumentException("Invalid capture resource policy.");
    }

    public string Identity()
    {
        // Validating first means a digest is never computed for a selection that breaks these
        // rules.
        Validate();
        // The version tag comes first and field order is fixed, so reordering or renaming either
        // changes every identity. Invariant culture keeps numbers such as 60000 formatted the same
        // under any thread culture.
        return Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionWorkInputDigest.Compute([
            "discovery-capture-selection-v1", TenantId, WorkspaceId, ConsumerId, TransferSha256, Ordinal,
            MaximumResponseBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TimeoutMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MaximumRedirects.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    }

    /// <summary>
    /// This replaces the record's generated ToString, so identifiers and the hash stay out of logs.
    /// </summary>
    public override string ToString() => "Discovery capture selection (identity omitted)";
}

public sealed record EnterpriseDiscoveryCaptureReview(string Status, string? Confirmation = null,
    string? PlanSha256 = null, string? TargetDomain = null, string? RequestedUrl = null,
    string? CaptureProfile = null, int? ConsumerGeneration = null, string? SelectionSha256 = null);

public sealed record EnterpriseDiscoveryCaptureAdmissionReceipt(string Status,
    string? CaptureSha256 = null, string? RequestSha256 = null, string? SelectionSha256 = null,
    string? Confirmation = null, string? PlanSha256 = null);

public sealed record EnterpriseDiscoveryCaptureReceiptLookup(string Status, string RequestSha256,
    string SelectionSha256, string Confirmation,
    EnterpriseDiscoveryCaptureAdmissionReceipt? Receipt = null);

public sealed class UnavailableEnterpriseDiscoveryCaptureRepository : IEnterpriseDiscoveryCaptureRepository
{
    public bool IsConfigured => false;

    public Task<EnterpriseDiscoveryCaptureReview> PreviewDiscoveryCaptureAsync(EnterpriseDiscoveryCaptureSelection selection,
        EnterpriseDiscoveryConsumerPolicy currentConsumer, OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromResult(new EnterpriseDiscoveryCaptureReview("unavailable"));
    public Task<EnterpriseDiscoveryCaptureAdmissionReceipt> AdmitDiscoveryCaptureAsync(
        EnterpriseDiscoveryCaptureSelection selection, EnterpriseDiscoveryConsumerPolicy currentConsumer,
        string confirmation, string requestId, OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromResult(new EnterpriseDiscoveryCaptureAdmissionReceipt("unavailable"));
    /// <summary>
    /// Unlike the preview and admit methods, which return an "unavailable" status, this method
    /// throws.
    /// </summary>
    public Task<EnterpriseDiscoveryCaptureReceiptLookup> ReadDiscoveryCaptureReceiptAsync(
        EnterpriseDiscoveryCaptureSelection selection, string confirmation, string requestId,
        OperationalAuditMutationContext audit, CancellationToken token = default) =>
        throw new InvalidOperationException("Capture receipt repository unavailable.");
}
