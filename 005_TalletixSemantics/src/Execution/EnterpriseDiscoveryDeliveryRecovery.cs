/*
 * Holds the server-side review and decision records for recovering a recorded discovery delivery,
 * and a repository that answers every recovery call with a fixed refusal. Validate checks a stored
 * review against the scope and selection the caller asked for. Matches checks a decision against
 * an offer hash and the command that produced it. The unavailable repository keeps no state; its
 * offer, review, decide and accept methods each return a constant outcome.
 */
using System.Security.Cryptography;
using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Redacted, server-derived review for a recorded discovery delivery closure.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryReview(
    EnterpriseDiscoveryRouteScope Scope,
    string OfferSha256,
    string NodeId,
    string NodeGeneration,
    string ExecutionFamily,
    string AcceptedRecords,
    string OfferedRecords,
    string AcceptedPackets,
    string OfferedPackets,
    string Status,
    EnterpriseDiscoveryDeliveryRecoveryAction Selection,
    string? Confirmation,
    string? GrantSha256,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Throws ArgumentException if the review does not belong to the given scope and selection, or
    /// if its fields break the review rules.
    /// </summary>
    public void Validate(
        EnterpriseDiscoveryRouteScope scope,
        EnterpriseDiscoveryDeliveryRecoveryAction selection)
    {
        scope.Validate();
        selection.Validate();
        // Checks the offer hash and node identity before the combined rule, so a badly formed
        // value fails here with its own error.
        WorkspaceRevisionHash.RequireSha256(OfferSha256);
        WorkspaceRevisionText.RequireIdentity(NodeId, 128);
        // Counters are parsed by Position, and accepted must not exceed offered: 5 accepted of 3
        // offered fails. Grant and expiry must be both null or both set. A null expiry passes the
        // default check; only a set default value fails. Sealed and policy-denied reviews must
        // carry no confirmation.
        if (Scope != scope
            || Selection != selection
            || EnterpriseDiscoveryTransferContract.Position(NodeGeneration) < 1
            || ExecutionFamily is not ("api" or "browser")
            || EnterpriseDiscoveryTransferContract.Position(AcceptedRecords)
                > EnterpriseDiscoveryTransferContract.Position(OfferedRecords)
            || EnterpriseDiscoveryTransferContract.Position(AcceptedPackets)
                > EnterpriseDiscoveryTransferContract.Position(OfferedPackets)
            || Status is not ("sealed" or "unavailable" or "pending-review"
                or "revoked" or "expired" or "authority-changed"
                or "authorized" or "policy-denied")
            || (GrantSha256 is null) != ExpiresAt is null
            || ExpiresAt == default(DateTimeOffset)
            || ((Status is "sealed" or "policy-denied") && Confirmation is not null))
        {
            throw new ArgumentException("Invalid discovery recovery review.");
        }
        // Optional hashes are format-checked only when present, after the rules that decide
        // whether they may be present.
        if (Confirmation is not null) WorkspaceRevisionHash.RequireSha256(Confirmation);
        if (GrantSha256 is not null) WorkspaceRevisionHash.RequireSha256(GrantSha256);
    }

    /// <summary>
    /// Overrides the record's generated text, so formatting a review shows no hashes, identities or
    /// confirmation.
    /// </summary>
    public override string ToString() =>
        "Discovery recovery review (identities and confirmation omitted)";
}

/// <summary>Exactly-once authorization, revocation, or acceptance result.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryDecision(
    string OfferSha256,
    string RequestSha256,
    string Status,
    string? GrantSha256 = null,
    DateTimeOffset? ExpiresAt = null)
{
    public bool Matches(
        string offer,
        EnterpriseDiscoveryDeliveryRecoveryCommand command)
    {
        // The request hash is recomputed from the command bound to this offer, so a decision for
        // another offer or command never matches.
        if (OfferSha256 == offer
            && RequestSha256 == command.Identity(offer))
        {
            // An authorize command expects an authorized status whose grant hash equals the
            // request hash and a real expiry. Any other action expects a revoked status with no
            // grant and no expiry.
            return command.Selection.Action == "authorize"
                ? Status == "authorized"
                    && GrantSha256 == RequestSha256
                    && ExpiresAt is not null
                    && ExpiresAt != default(DateTimeOffset)
                : Status == "revoked"
                    && GrantSha256 is null
                    && ExpiresAt is null;
        }
        return false;
    }

    public override string ToString() =>
        "Discovery recovery decision (identities omitted)";
}

/// <summary>
/// Fail-closed recovery repository used when no durable repository is configured.
/// </summary>
public sealed class UnavailableEnterpriseDiscoveryDeliveryRecoveryRepository
    : IEnterpriseDiscoveryDeliveryRecoveryRepository
{
    /// <summary>
    /// Reports the repository as not configured, so callers can tell it apart from a durable store.
    /// </summary>
    public bool IsConfigured => false;

    /// <summary>
    /// Echoes the offer's identity with the status unavailable and no other values.
    /// </summary>
    public Task<EnterpriseDiscoveryDeliveryRecoveryAcceptance>
        OfferDiscoveryDeliveryRecoveryAsync(
            long nodeGeneration,
            EnterpriseDiscoveryDeliveryRecoveryOffer offer,
            OperationalAuditMutationContext audit,
            CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryDeliveryRecoveryAcceptance(
            offer.Identity(), "unavailable", null, null, null));

    /// <summary>
    /// A null review means no recorded closure exists for this scope and selection.
    /// </summary>
    public Task<EnterpriseDiscoveryDeliveryRecoveryReview?>
        ReviewDiscoveryDeliveryRecoveryAsync(
            EnterpriseDiscoveryRouteScope scope,
            EnterpriseDiscoveryDeliveryRecoveryAction selection,
            CancellationToken token = default) =>
        Task.FromResult<EnterpriseDiscoveryDeliveryRecoveryReview?>(null);

    /// <summary>
    /// Returns a faulted task instead of throwing, so the InvalidOperationException surfaces when
    /// the caller awaits.
    /// </summary>
    public Task<EnterpriseDiscoveryDeliveryRecoveryDecision>
        DecideDiscoveryDeliveryRecoveryAsync(
            EnterpriseDiscoveryRouteScope scope,
            EnterpriseDiscoveryDeliveryRecoveryCommand command,
            OperationalAuditMutationContext audit,
            CancellationToken token = default) =>
        Task.FromException<EnterpriseDiscoveryDeliveryRecoveryDecision>(
            new InvalidOperationException(
                "Discovery recovery is unavailable."));

    /// <summary>
    /// Every recovered result is refused with the lease-denied status.
    /// </summary>
    public Task<EnterpriseDiscoveryResultAcceptance>
        AcceptRecoveredDiscoveryResultAsync(
            long nodeGeneration,
            EnterpriseDiscoveryDeliveryRecoverySubmission submission,
            EnterpriseDiscoveryResultSchemas schemas,
            OperationalAuditMutationContext audit,
            CancellationToken token = default) =>
        Task.FromResult(new EnterpriseDiscoveryResultAcceptance(
            "lease-denied", null, null));
}
