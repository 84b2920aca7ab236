using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>
/// Binds the control plane's answers about a delivery recovery offer and a retained failure to the
/// exact request a worker sent, so an answer for another offer, attempt or request is never acted on.
/// </summary>
public static class EnterpriseDiscoveryRecoveryMatching
{
    /// <summary>
    /// The answer must name this offer's identity and a known status. Only "authorized" carries a
    /// grant, and then with a real expiry; a checkpoint may only be a prefix of the offered seal,
    /// and "already-sealed" must report the offered seal itself.
    /// </summary>
    public static bool Matches(this EnterpriseDiscoveryDeliveryRecoveryAcceptance acceptance, EnterpriseDiscoveryDeliveryRecoveryOffer offer)
    {
        if (acceptance is null || offer?.IsValid != true || acceptance.OfferSha256 != offer.Identity() ||
            acceptance.Status is not ("authorized" or "already-sealed" or "pending" or "pending-review" or "lease-denied" or
                "result-conflict" or "lease-active" or "quota-exceeded" or "revision-unavailable" or "unavailable"))
            return false;
        var expected = offer.Expected;
        if (acceptance.Checkpoint is { } checkpoint && !EnterpriseDiscoveryDeliveryRecoveryContract.IsPrefix(checkpoint, expected)) return false;
        if (acceptance.Status == "already-sealed" && acceptance.Checkpoint != expected) return false;
        if (acceptance.Status != "authorized") return acceptance.GrantSha256 is null && acceptance.ExpiresAt is null;
        try { WorkspaceRevisionHash.RequireSha256(acceptance.GrantSha256); }
        catch (WorkspaceRevisionContractException) { return false; }
        return acceptance.ExpiresAt is { } expires && expires != default;
    }

    /// <summary>A well-formed read of this request's identity whose receipt, when present, is for this request.</summary>
    public static bool Matches(this EnterpriseDiscoveryRetainedFailureReadResult result, EnterpriseDiscoveryCompletionRequest request)
    {
        if (result is null || request is null) return false;
        try { result.Validate(); }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException) { return false; }
        return result.RequestSha256 == request.ComputeIdentity() && (result.Receipt is null || result.Receipt.Matches(request));
    }
}
