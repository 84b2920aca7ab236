using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Intent-only, content-addressed delivery-recovery wire envelopes and local planning helpers.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoverySubmission(EnterpriseDiscoveryResultSubmission Result, string OfferSha256, string GrantSha256)
{
    /// <summary>Validates the local/remote result and exact recovery commitment witnesses.</summary>
    public void Validate()
    {
        // A null Result fails this check as well, because the null-conditional yields null and
        // null is not true.
        if (Result?.IsValid != true) throw new ArgumentException("Invalid recovery result.");
        // Both commitments must be well-formed SHA-256 values before the submission is used.
        // Acceptance then compares them exactly with the reply.
        WorkspaceRevisionHash.RequireSha256(OfferSha256);
        WorkspaceRevisionHash.RequireSha256(GrantSha256);
    }

    /// <summary>Suppresses retained terminal, tenant, node, lease, protocol, payload, and audit details in diagnostics.</summary>
    public override string ToString() => "Discovery recovery submission (content omitted)";
}

/// <summary>Validates one offered, sealed-run-only, or compatible-preparation-only recovery response.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryResultAcceptance(string OfferSha256, string GrantSha256, EnterpriseDiscoveryResultAcceptance Result)
{
    /// <summary>True only with exact commitments and a matching result that does not require preparation.</summary>
    public bool Matches(EnterpriseDiscoveryDeliveryRecoverySubmission request) => OfferSha256 == request.OfferSha256 && GrantSha256 == request.GrantSha256 && (Result?.Status != "preparation-required" && (Result?.Matches(request.Result) ?? false));

    /// <summary>Suppresses request, route, revision, channel, host, cursor, capability, and grant identities in diagnostics.</summary>
    public override string ToString() => "Discovery recovery result (identities omitted)";
}

/// <summary>Bounded authorization or zero-duration revocation selection.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryAction(string Action, int DurationSeconds = 0)
{
    /// <summary>Allows bounded authorization or zero-duration revocation.</summary>
    public void Validate()
    {
        // Authorize needs a duration from 60 to 86,400 seconds, which is one minute up to one day.
        // Revoke needs exactly zero. Any other action string, including null, is rejected.
        var valid = Action == "authorize"
            ? DurationSeconds is >= 60 and <= 86_400
            : Action == "revoke" && DurationSeconds == 0;
        if (!valid) throw new ArgumentException("Invalid discovery recovery action.");
    }
}

/// <summary>Intent-only envelope; action, routes, tenant, and actor derive from authority.</summary>
public sealed record EnterpriseDiscoveryDeliveryRecoveryCommand(EnterpriseDiscoveryDeliveryRecoveryAction Selection, string Confirmation, string RequestId)
{
    /// <summary>Validates selection, full confirmation witness, and bounded deterministic request identity.</summary>
    public void Validate()
    {
        // The null check comes first, so a missing selection surfaces as an ArgumentException
        // rather than a null dereference inside Selection.Validate.
        if (Selection is null) throw new ArgumentException("Missing recovery selection.");
        Selection.Validate();
        WorkspaceRevisionHash.RequireSha256(Confirmation);
        WorkspaceRevisionText.RequireIdentity(RequestId, 128);
    }

    /// <summary>Returns the exact expected command identity without materializing an action.</summary>
    public string Identity(string offerSha256)
    {
        // The command is validated before hashing, so an identity is never produced for an
        // out-of-range selection or malformed confirmation.
        Validate(); WorkspaceRevisionHash.RequireSha256(offerSha256);
        // The offer, action, duration, confirmation and request id all feed the digest. Resending
        // the same command yields the same identity, and changing any one of them yields a
        // different identity.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-delivery-recovery-command-v1", offerSha256, Selection.Action, EnterpriseDiscoveryTransferContract.Decimal(Selection.DurationSeconds), Confirmation, RequestId);
    }

    /// <summary>Suppresses confirmation, request identity, action, routes, and authority details in diagnostics.</summary>
    public override string ToString() => "Discovery recovery command (confirmation omitted)";
}

/// <summary>Content-addressed recovery input identities and observer predicates.</summary>
public static class EnterpriseDiscoveryDeliveryRecoveryContract
{
    /// <summary>Maximum canonical offer request, including deterministic identity and embedded expected evidence.</summary>
    public const long OfferReservationBytes = 8192L;
    /// <summary>Maximum canonical execution decision.</summary>
    public const long DecisionReservationBytes = 4096L;

    /// <summary>Stable identity of a complete exact-prefix recovery selection.</summary>
    public static string OfferIdentity(string tenant, string node, string lease, EnterpriseDiscoveryResultCheckpoint expected)
    {
        // Each routing identity is capped at 128 characters before it is folded into the offer
        // digest.
        foreach (var value in new[] { tenant, node, lease }) WorkspaceRevisionText.RequireIdentity(value, 128);
        // Only a valid checkpoint with a seal can be offered. An unsealed run cannot be offered
        // for recovery.
        if (!EnterpriseDiscoveryResultContract.IsValid(expected) || expected.SealSha256 is null) throw new ArgumentException("Recovery requires an exact complete local seal.");
        // The attempt number and seal are hashed, so a new attempt or re-seal of the same work
        // input produces a distinct offer.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-delivery-recovery-offer-v1", tenant, node, lease, expected.WorkInputSha256, EnterpriseDiscoveryTransferContract.Decimal(expected.AttemptNumber), expected.SealSha256);
    }

    /// <summary>Allows no rollback or partially consumed prefix; equality is complete/idempotent.</summary>
    public static bool IsPrefix(EnterpriseDiscoveryResultCheckpoint prefix, EnterpriseDiscoveryResultCheckpoint expected) =>
        EnterpriseDiscoveryResultContract.IsValid(prefix) && EnterpriseDiscoveryResultContract.IsValid(expected) && expected.SealSha256 is not null && prefix.WorkInputSha256 == expected.WorkInputSha256 && prefix.AttemptNumber == expected.AttemptNumber
        && prefix.NextSequence <= expected.NextSequence && prefix.RecordCount <= expected.RecordCount && (prefix.SealSha256 is null || prefix == expected)
        && (prefix.NextSequence != expected.NextSequence || (prefix.RecordCount == expected.RecordCount && prefix.HeadSha256 == expected.HeadSha256)) && expected.RecordCount - prefix.RecordCount >= expected.NextSequence - prefix.NextSequence
        && (expected.RecordCount - prefix.RecordCount + 127) / 128L <= expected.NextSequence - prefix.NextSequence;

    /// <summary>Hash of every observer-relevant field and selection so a stale click cannot apply another value.</summary>
    public static string Confirmation(string offer, string revision, EnterpriseDiscoveryResultCheckpoint prefix, EnterpriseDiscoveryDeliveryRecoveryAction selection)
    {
        // The selection is revalidated here, so a confirmation is never issued for an action that
        // Validate would reject.
        WorkspaceRevisionHash.RequireSha256(offer); WorkspaceRevisionHash.RequireSha256(revision); selection.Validate();
        if (!EnterpriseDiscoveryResultContract.IsValid(prefix)) throw new ArgumentException("Invalid retained prefix.");
        // The prefix head, sequence, record count and seal state are all hashed along with the
        // selection. If the retained prefix advances, is sealed, or the chosen action or duration
        // changes, an earlier confirmation no longer matches.
        return WorkspaceRevisionWorkInputDigest.Compute("discovery-delivery-recovery-confirm-v1", offer, revision, prefix.HeadSha256, EnterpriseDiscoveryTransferContract.Decimal(prefix.NextSequence), EnterpriseDiscoveryTransferContract.Decimal(prefix.RecordCount), prefix.SealSha256 ?? "", selection.Action, EnterpriseDiscoveryTransferContract.Decimal(selection.DurationSeconds));
    }
}
