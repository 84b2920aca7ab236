/*
 * Decides whether a retained failed discovery completion may be accepted, and records an accepted
 * decision as a hash-bound local receipt. The contract's Review derives a status from stored
 * posture facts in a fixed order of precedence. Only the "eligible" status gets a confirmation
 * digest, which covers the subject identity, campaign version, attempt number, work state and
 * chosen reason. CreateReceipt turns an eligible review and a matching command into a receipt, and
 * its identity is a digest over subject, reason, confirmation and request identity. Reviews and
 * receipts are revalidated by recomputing these derived values from their own fields, not by
 * trusting the stored strings.
 */
using System.Runtime.CompilerServices;
using Talletix.Semantics.WorkspaceRevisions;
namespace Talletix.Semantics.Execution;
#region Contracts and records
/// <summary>Review of one exact currently eligible retained completion.</summary>
public sealed record EnterpriseDiscoveryRetainedFailureReview
{
    /// <summary>Creates a review.</summary>
    public EnterpriseDiscoveryRetainedFailureReview(int SchemaVersion, EnterpriseDiscoveryRetainedFailureSubject Subject,
        EnterpriseDiscoveryRetainedFailurePosture Posture, EnterpriseDiscoveryRetainedFailureSelection Selection,
        string Status, string Confirmation)
    { this.SchemaVersion = SchemaVersion; this.Subject = Subject; this.Posture = Posture; this.Selection = Selection; this.Status = Status; this.Confirmation = Confirmation; }
    /// <summary>Review schema.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Exact subject.</summary>
    public EnterpriseDiscoveryRetainedFailureSubject Subject { get; init; } = default!;
    /// <summary>Current source and lifecycle facts.</summary>
    public EnterpriseDiscoveryRetainedFailurePosture Posture { get; init; } = default!;
    /// <summary>Fixed reviewed selection.</summary>
    public EnterpriseDiscoveryRetainedFailureSelection Selection { get; init; } = default!;
    /// <summary>Serialized resolution or blocker.</summary>
    public string Status { get; init; } = null!;
    /// <summary>Exact confirmation when eligible.</summary>
    public string Confirmation { get; init; } = null!;
    /// <summary>Validates exact current stored facts rather than supplied identities.</summary>
    public void Validate()
    {
        // These null checks must come first, because the recomputation below dereferences all
        // three parts.
        if (SchemaVersion != 1 || Subject is null || Posture is null || Selection is null) { throw new ArgumentException("Invalid retained discovery failure review."); }
        // Recomputes the review from the stored subject, posture and selection, which also runs
        // each part's own validation. A stale or edited Status or Confirmation therefore cannot
        // survive.
        var expected = EnterpriseDiscoveryRetainedFailureContract.Review(Subject, Posture, Selection);
        // For non-eligible statuses the expected confirmation is null, so a stored null passes and
        // any non-null value is rejected.
        if (Status != expected.Status || Confirmation != expected.Confirmation) { throw new ArgumentException("Retained discovery review does not match current facts."); }
    }

    /// <summary>Authenticates the server-derived scope before using selection or confirmation.</summary>
    public void Validate(EnterpriseDiscoveryRouteScope expectedScope,
        EnterpriseDiscoveryRetainedFailureSelection expectedSelection)
    {
        // Null arguments throw ArgumentNullException before any other check runs.
        ArgumentNullException.ThrowIfNull(expectedScope);
        ArgumentNullException.ThrowIfNull(expectedSelection);
        // The review's own closure is checked first, so Subject is known to be non-null before
        // Subject.Job is read below.
        Validate();
        expectedScope.Validate(); expectedSelection.Validate();
        // Scope is matched against the job stored in the subject. The review's selection must also
        // equal the selection the server expects, so a client cannot swap in another reason.
        if (!expectedScope.Matches(Subject.Job) || Selection != expectedSelection) { throw new ArgumentException("Retained discovery review does not match the requested scope and selection."); }
    }

    /// <summary>Omits identities from diagnostic text.</summary>
    public override string ToString() => "Retained discovery failure review (identities omitted)";
}
/// <summary>Durable local receipt reconstructable from the retained active failed row.</summary>
public sealed record EnterpriseDiscoveryRetainedFailureReceipt
{
    /// <summary>Creates a receipt.</summary>
    public EnterpriseDiscoveryRetainedFailureReceipt(int SchemaVersion, EnterpriseDiscoveryRetainedFailureSubject Subject,
        string Reason, string Confirmation, string RequestSha256, string ReceiptSha256)
    { this.SchemaVersion = SchemaVersion; this.Subject = Subject; this.Reason = Reason; this.Confirmation = Confirmation; this.RequestSha256 = RequestSha256; this.ReceiptSha256 = ReceiptSha256; }
    /// <summary>Receipt schema.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Exact retained subject.</summary>
    public EnterpriseDiscoveryRetainedFailureSubject Subject { get; init; } = default!;
    /// <summary>Closed reason selected by an authorized actor.</summary>
    public string Reason { get; init; } = null!;
    /// <summary>Confirmation bound for signed replay.</summary>
    public string Confirmation { get; init; } = null!;
    /// <summary>Authenticated operation-request identity.</summary>
    public string RequestSha256 { get; init; } = null!;
    /// <summary>Self-identity over this receipt's authorized facts.</summary>
    public string ReceiptSha256 { get; init; } = null!;
    /// <summary>Verifies internal closure without trusting a caller-supplied scope.</summary>
    public void Validate()
    {
        // Subject must be non-null here, because Validate and Identity are called on it next.
        if (SchemaVersion != 1 || Subject is null) { throw new ArgumentException("Invalid retained discovery failure receipt."); }
        // Reason is checked by wrapping it in a selection, so it obeys the same rules as a
        // reviewed selection.
        Subject.Validate(); new EnterpriseDiscoveryRetainedFailureSelection(Reason).Validate();
        // Both values must be SHA-256 strings in the form RequireSha256 accepts.
        WorkspaceRevisionHash.RequireSha256(Confirmation); WorkspaceRevisionHash.RequireSha256(RequestSha256);
        // Recomputes the self-identity from the four stored facts. Changing any of subject,
        // reason, confirmation or request therefore makes the receipt fail.
        if (ReceiptSha256 != EnterpriseDiscoveryRetainedFailureContract.ReceiptIdentity(Subject, Reason, Confirmation, RequestSha256))
        { throw new ArgumentException("Retained failure receipt identity does not match."); }
    }
    /// <summary>True only for this exact completed scope and request.</summary>
    public bool Matches(EnterpriseDiscoveryCompletionRequest request)
    {
        // Validation runs before Subject.Matches, so a broken receipt yields false rather than a
        // match. Only ArgumentException (including ArgumentNullException) and
        // WorkspaceRevisionContractException become false; any other exception still propagates.
        try { Validate(); return Subject.Matches(request); }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException) { return false; }
    }

    /// <summary>True only when the terminal row still names this exact failed fact.</summary>
    public bool Matches(EnterpriseDiscoveryRetainedFailureSubject subject,
        EnterpriseDiscoveryRetainedFailureCommand command)
    {
        try
        {
            // Null arguments throw ArgumentNullException, which the catch below turns into false.
            ArgumentNullException.ThrowIfNull(subject); ArgumentNullException.ThrowIfNull(command);
            Validate(); command.Validate();
            // The subject is compared by its Identity() value, not by reference. The stored
            // request hash must equal the command's identity recomputed for the given subject, so
            // the same command replayed against another subject does not match.
            return Subject.Identity() == subject.Identity() && Reason == command.Selection.Reason
                && Confirmation == command.Confirmation && RequestSha256 == command.Identity(subject);
        }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException) { return false; }
    }

    /// <summary>Omits identities from diagnostic text.</summary>
    public override string ToString() => "Retained discovery failure receipt (identities omitted)";
}
/// <summary>Deterministic boundary before result transfer and terminal confirmation.</summary>
public static class EnterpriseDiscoveryRetainedFailureContract
{
    /// <summary>Reviewed structural bytes at the adjacent completion/failure boundaries.</summary>
    public const int DecisionReservationBytes = 8 * 1024;
    /// <summary>Derives exact access from the retained row.</summary>
    public static EnterpriseDiscoveryRetainedFailureReview Review(EnterpriseDiscoveryRetainedFailureSubject subject,
        EnterpriseDiscoveryRetainedFailurePosture posture, EnterpriseDiscoveryRetainedFailureSelection selection)
    {
        // All three inputs are required even when the result will be "resolved".
        ArgumentNullException.ThrowIfNull(subject); ArgumentNullException.ThrowIfNull(posture); ArgumentNullException.ThrowIfNull(selection);
        subject.Validate(); posture.Validate(); selection.Validate();
        // Precedence matters. An existing receipt makes the status "resolved" even when the other
        // flags are unknown. Next, any null among the seal, transfer and recovery facts makes it
        // "unavailable". Example: no receipt, seal true, no transfer, no recovery, current attempt
        // 3 but job attempt 2 gives "attempt-changed". The same facts with matching attempts and
        // work state "leased" give "eligible".
        var status = posture.ExistingReceiptSha256 is not null ? "resolved"
            : posture.CompleteServerSeal is null || posture.ConsumerTransferExists is null
                || posture.ActiveDeliveryRecovery is null ? "unavailable"
            : posture.CurrentAttemptNumber != subject.Job.AttemptNumber ? "attempt-changed"
            : posture.CompleteServerSeal is not true ? "source-incomplete"
            : posture.ConsumerTransferExists is true ? "consumer-transfer-exists"
            : posture.ActiveDeliveryRecovery is true ? "delivery-recovery-active"
            : posture.WorkState is not ("leased" or "recovery-required") ? "work-unavailable" : "eligible";
        // The attempt number is encoded with the transfer contract's Decimal form before hashing.
        // Non-eligible reviews get a null confirmation.
        var confirmation = status == "eligible" ? WorkspaceRevisionWorkInputDigest.Compute(
            "discovery-retained-failure-confirm-v1", subject.Identity(),
            posture.CampaignVersion, EnterpriseDiscoveryTransferContract.Decimal(posture.CurrentAttemptNumber),
            posture.WorkState, selection.Reason) : null;
        // Schema version 1 matches the only version Validate accepts.
        return new(1, subject, posture, selection, status, confirmation);
    }

    /// <summary>Creates one local receipt for the exact current eligible review.</summary>
    public static EnterpriseDiscoveryRetainedFailureReceipt CreateReceipt(EnterpriseDiscoveryRetainedFailureReview current,
        EnterpriseDiscoveryRetainedFailureCommand command)
    {
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(command);
        // Revalidation recomputes the review from its facts, so a review whose status was altered
        // after creation throws here.
        current.Validate(); command.Validate();
        // Three conditions must all hold: the review is eligible, the command carries the review's
        // exact confirmation, and the command's selection equals the reviewed selection.
        if (current.Status != "eligible" || command.Confirmation != current.Confirmation || command.Selection != current.Selection) { throw new ArgumentException("Retained failure requires the exact current review."); }
        // The request identity derived here is the same value Matches later recomputes from the
        // command and subject.
        var request = command.Identity(current.Subject);
        return new(1, current.Subject, command.Selection.Reason, command.Confirmation, request,
            ReceiptIdentity(current.Subject, command.Selection.Reason, command.Confirmation, request));
    }

    /// <summary>Computes the immutable local receipt identity.</summary>
    public static string ReceiptIdentity(EnterpriseDiscoveryRetainedFailureSubject subject, string reason,
        string confirmation, string request)
    {
        // These checks repeat the receipt's validation, so malformed inputs throw before anything
        // is hashed.
        ArgumentNullException.ThrowIfNull(subject); subject.Validate();
        new EnterpriseDiscoveryRetainedFailureSelection(reason).Validate();
        WorkspaceRevisionHash.RequireSha256(confirmation); WorkspaceRevisionHash.RequireSha256(request);
        // The "receipt-v1" label differs from the "confirm-v1" label used in Review, so the two
        // digests are computed over distinct inputs.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-retained-failure-receipt-v1",
            subject.Identity(), reason, confirmation, request);
    }
}
/// <summary>Route identity for a campaign named by the authenticated path.</summary>
public sealed record EnterpriseDiscoveryCampaignScope(string TenantId, string WorkspaceId, string CampaignId)
{
    /// <summary>Validates route display identities.</summary>
    public void Validate()
    {
        // Each of the three route identities must pass RequireIdentity with a limit of 128, and
        // the first one that fails throws.
        foreach (var value in new[] { TenantId, WorkspaceId, CampaignId }) { WorkspaceRevisionText.RequireIdentity(value, 128); }
    }
}
/// <summary>Exact work-unit attempt cursor.</summary>
public sealed record EnterpriseDiscoveryAttemptCursor(string WorkUnitId, int AttemptNumber)
{
    /// <summary>Validates immutable cursor identities.</summary>
    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(WorkUnitId, 128);
        // Attempt numbers start at 1, so zero and negative values are rejected.
        if (AttemptNumber < 1) { throw new ArgumentException("Invalid attempt cursor."); }
    }
}
#endregion
