/*
 * Checks the consistency of the exact-capture records a consumer sees: a status for one capture's
 * work, a retained result, and a read request that names a receipt. A result carries the plan
 * bytes, the original work bytes, an outcome receipt, and an optional observation and body. Each
 * record has an IsValid property that turns the listed exception types into false. Result
 * validation goes through the static contract class, which re-parses the plan and work bytes,
 * cross-checks them against the receipt and recomputes the outcome identity hash. A result's
 * Matches then ties it to one specific read request.
 */
namespace Talletix.Semantics.Execution;

using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Current exact-capture work state returned without exposing handles, checkpoints, URIs,
/// request bytes, selected page bytes, or core sequence/index material.
/// </summary>
public sealed record EnterpriseCaptureConsumerStatus(
    EnterpriseCaptureConsumerSelection Selection,
    string GrantSha256,
    string State,
    string? CaptureSha256,
    int AttemptNumber,
    EnterpriseCaptureOutcomeReceipt? Receipt)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid
    {
        get
        {
            try
            {
                // A null Selection makes the comparison false, so a missing selection is rejected
                // just like a negative attempt.
                if (Selection?.IsValid != true || AttemptNumber < 0) return false;
                WorkspaceRevisionHash.RequireSha256(GrantSha256);
                // A not-admitted status must have no capture hash, no attempts and no receipt.
                if (State == "not-admitted")
                {
                    return CaptureSha256 is null && AttemptNumber == 0 && Receipt is null;
                }
                // Every state after not-admitted needs a well-formed capture hash.
                WorkspaceRevisionHash.RequireSha256(CaptureSha256!);
                // awaiting-dispatch is not in IsWorkState, so it is handled here and allows
                // neither an attempt nor a receipt.
                if (State == "awaiting-dispatch")
                {
                    return AttemptNumber == 0 && Receipt is null;
                }
                if (!EnterpriseCaptureConsumerContract.IsWorkState(State)) return false;
                // Without a receipt, any work state passes. With a receipt, it must agree on
                // attempt, capture, grant and selection, and the state must follow from its
                // outcome. For example, an outcome of "captured" with State "failed" gives false,
                // because "captured" requires "completed" and any other outcome requires "failed".
                return Receipt is null || (Receipt.IsValid && Receipt.AttemptNumber == AttemptNumber &&
                    Receipt.Work.CaptureSha256 == CaptureSha256 && Receipt.Work.GrantSha256 == GrantSha256 &&
                    EnterpriseCaptureConsumerContract.Matches(Selection, Receipt.Work) &&
                    State == (Receipt.Outcome == "captured" ? "completed" : "failed"));
            }
            catch (Exception ex) when (ex is ArgumentException or WorkspaceRevisionContractException)
            {
                return false;
            }
        }
    }
    public override string ToString() => "Capture consumer status (identities omitted)";
}

/// <summary>
/// Exact consumer-owned request returned with work, outcome, and observation identity omitted
/// from strings.
/// </summary>
public sealed record EnterpriseCaptureConsumerResult(
    EnterpriseCaptureConsumerSelection Selection,
    string GrantSha256,
    int CurrentAttemptNumber,
    string CurrentWorkState,
    byte[] PlanUtf8,
    byte[] OriginalWorkUtf8,
    EnterpriseCaptureOutcomeReceipt Receipt,
    EnterpriseHttpCaptureObservation? Observation,
    byte[]? BodyUtf8)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid =>
        EnterpriseCaptureConsumerContract.IsValid(this);
    /// <summary>
    /// Both the request and this result must be valid, and they must agree on selection, capture
    /// hash, attempt and receipt hash.
    /// </summary>
    public bool Matches(EnterpriseCaptureConsumerRead? request) =>
        request?.IsValid == true && IsValid && Selection == request.Selection &&
        Receipt.Work.CaptureSha256 == request.CaptureSha256 &&
        Receipt.AttemptNumber == request.AttemptNumber && Receipt.ReceiptSha256 == request.ReceiptSha256;
    public override string ToString() => "Retained capture output (content omitted)";
}

public static class EnterpriseCaptureConsumerContract
{
    /// <summary>
    /// Size caps in bytes: 24 × 1024 = 24,576 for a status and 8 × 1024 × 1024 = 8,388,608 for a
    /// result.
    /// </summary>
    public const int MaximumStatusBytes = 24 * 1024;
    public const int MaximumResultBytes = 8 * 1024 * 1024;

    /// <summary>
    /// not-admitted and awaiting-dispatch are deliberately absent, since they come before any work
    /// exists.
    /// </summary>
    public static bool IsWorkState(string? value) => value is "queued" or "leased" or "failed" or
        "completed" or "cancelled" or "quarantined" or "recovery-required";
    public static bool Matches(EnterpriseCaptureConsumerSelection selection,
        EnterpriseCaptureWorkBinding work) => selection.IsValid &&
        work.Revision.TenantId == selection.TenantId && work.Revision.WorkspaceId == selection.WorkspaceId &&
        work.ConsumerId == selection.ConsumerId;
    public static bool IsValid(EnterpriseCaptureConsumerResult? result)
    {
        try
        {
            // The current attempt may be ahead of the receipt's attempt but never behind it. The
            // plan and original work bytes must parse and describe the same input as the receipt's
            // work. The plan's transfer hash and record ordinal must also equal the selection's.
            if (result?.Selection?.IsValid != true || result.Receipt?.IsValid != true ||
                result.CurrentAttemptNumber < result.Receipt.AttemptNumber ||
                !IsWorkState(result.CurrentWorkState) ||
                result.GrantSha256 != result.Receipt.Work.GrantSha256 ||
                !Matches(result.Selection, result.Receipt.Work) ||
                !EnterpriseDiscoveryCaptureContract.TryRead(result.PlanUtf8, out var plan) ||
                !EnterpriseDiscoveryResultTransport.TryReadWorkBinding(result.OriginalWorkUtf8,
                    out var original) || !EnterpriseCaptureWorkContract.MatchesInput(result.Receipt.Work,
                    plan, original) || plan.Input.TransferSha256 != result.Selection.TransferSha256 ||
                plan.Input.Record.Ordinal != result.Selection.Ordinal)
            {
                return false;
            }
            var receipt = result.Receipt;
            var observation = result.Observation;
            var body = result.BodyUtf8;
            string observationIdentity;
            // A failure outcome must carry neither an observation nor a body, and it contributes
            // no observation hash to the identity.
            if (EnterpriseCaptureOutcomeContract.IsFailure(receipt.Outcome))
            {
                if (observation is not null || body is not null) return false;
                observationIdentity = "";
            }
            else
            {
                if (observation is null || body is null) return false;
                // The observation is serialized up front so its bytes can be hashed once every
                // check below passes.
                var observationBytes = EnterpriseCaptureOutcomeContract.WriteObservation(observation);
                // Only the http-document-capture-v1 profile is accepted. The body length must fit
                // the plan's limit and equal both recorded lengths, and the body hash is
                // recomputed. The requested URL, the final URL and every redirect must pass the
                // plan's URL rule. For example, a plan with MaximumRedirects 3 and four redirects
                // gives false.
                if (receipt.Work.CaptureProfile != "http-document-capture-v1" ||
                    body.Length > plan.MaximumResponseBytes || body.Length != receipt.BodyLength ||
                    body.Length != observation.BodyLength ||
                    WorkspaceRevisionHash.Sha256(body) != receipt.BodySha256 ||
                    observation.BodySha256 != receipt.BodySha256 ||
                    observation.PlanSha256 != receipt.Work.PlanSha256 ||
                    observation.RequestedUrl != EnterpriseDiscoveryCaptureContract.RequestedUrl(plan) ||
                    observation.Redirects.Count > plan.MaximumRedirects ||
                    EnterpriseCaptureOutcomeContract.Outcome(observation) != receipt.Outcome ||
                    !new[] { observation.RequestedUrl, observation.FinalUrl }
                        .Concat(observation.Redirects).All(url =>
                    EnterpriseDiscoveryCaptureContract.TryUrl(plan, url, out _)))
                {
                    return false;
                }
                // The strict decoder throws on invalid UTF-8. DecoderFallbackException is an
                // ArgumentException, so the catch below turns it into false.
                var text = new UTF8Encoding(false, true).GetString(body);
                // The declared source encoding must fit the decoded text: us-ascii allows only
                // characters up to 0x7F and iso-8859-1 only up to 0xFF.
                if ((observation.SourceEncoding == "us-ascii" && text.Any(c => c > 0x7f)) ||
                    (observation.SourceEncoding == "iso-8859-1" && text.Any(c => c > 0xff)))
                {
                    return false;
                }
                observationIdentity = WorkspaceRevisionHash.Sha256(observationBytes);
            }
            // The recomputed identity binds work, node, lease, attempt, outcome and observation,
            // and it must equal the receipt's stored hash.
            return receipt.OutcomeSha256 == EnterpriseCaptureOutcomeContract.CommandIdentity(
                receipt.Work, receipt.NodeId, receipt.LeaseId, receipt.AttemptNumber, receipt.Outcome,
                observationIdentity);
        }
        catch (Exception ex) when (ex is ArgumentException or WorkspaceRevisionContractException or InvalidOperationException)
        {
            return false;
        }
    }
}

public sealed record EnterpriseCaptureConsumerRead(
    EnterpriseCaptureConsumerSelection Selection,
    string CaptureSha256,
    int AttemptNumber,
    string ReceiptSha256)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid
    {
        get
        {
            try
            {
                WorkspaceRevisionHash.RequireSha256(CaptureSha256);
                WorkspaceRevisionHash.RequireSha256(ReceiptSha256);
                // A read must name an attempt of at least 1, whereas a status also allows 0.
                return Selection?.IsValid == true && AttemptNumber > 0;
            }
            catch (WorkspaceRevisionContractException)
            {
                return false;
            }
        }
    }
    public override string ToString() => "Exact capture consumer read (identities omitted)";
}
