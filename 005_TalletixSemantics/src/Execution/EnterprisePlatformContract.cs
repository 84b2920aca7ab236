/*
 * Records for the capture claim and capture lease exchange. Each record validates itself, and each
 * result checks that it answers the request it came from. A claim request sends either no claim id
 * and no recovery token, or both. A claim result matches when it grants a lease bound to the same
 * tenant, workspace and family, or when it reports a status that carries no lease. A lease input
 * is accepted only if its plan and original work parse and agree with the work binding, and its
 * closure's revision root and work-input digest equal those of the work.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseCaptureClaimRequest(
    string TenantId,
    string WorkspaceId,
    string NodeId,
    string ExecutionFamily,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClaimId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RecoveryToken = null) {
    [JsonIgnore]
    public bool IsValid {
        get {
            try {
                // Each identity is limited to 128 characters. Any
                // WorkspaceRevisionContractException thrown by these checks makes the property
                // false instead of propagating.
                foreach (var identity in new[] { TenantId, WorkspaceId, NodeId })
                    WorkspaceRevisionText.RequireIdentity(identity, 128);
                if (ClaimId != null)
                    WorkspaceRevisionHash.RequireSha256(ClaimId);
                // A fresh claim carries neither a claim id nor a recovery token. A recovery claim
                // must carry both, and the token must be well formed.
                return EnterpriseExecutionFamilies.IsSupported(ExecutionFamily) &&
                    (ClaimId == null ? RecoveryToken == null : IsRecoveryToken(RecoveryToken));
            } catch (WorkspaceRevisionContractException) {
                return false;
            }
        }
    }

    /// <summary>
    /// Accepts exactly 43 characters drawn from letters, digits, '-' and '_', and the last
    /// character must be one of the sixteen listed.
    /// </summary>
    public static bool IsRecoveryToken(string? value) => value is { Length: 43 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
        System.Linq.Enumerable.Contains("AEIMQUYcgkosw048", value[^1]);

    /// <summary>
    /// Only a valid recovery claim has a durable identity; a fresh claim throws ArgumentException.
    /// The digest takes the SHA-256 of the token, not the raw token.
    /// </summary>
    public string ComputeIdentity() => IsValid && ClaimId is { }
        ? WorkspaceRevisionWorkInputDigest.Compute([
            "capture-claim-v1", TenantId, WorkspaceId, NodeId, ExecutionFamily, ClaimId!,
            WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(RecoveryToken!)) ])
        : throw new ArgumentException("No durable capture claim identity.");

    public override string ToString() => "Capture claim (recovery authority omitted)";
}

public sealed record EnterpriseCaptureClaimResult(
    string Status,
    EnterpriseLeaseGrant? Lease = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClaimId = null) {
    /// <summary>
    /// Claim ids must be equal, so a fresh request needs a null ClaimId. "claimed" needs a capture
    /// lease with the request's tenant, workspace and family, and for a recovery request the same
    /// lease token. Every other accepted status needs no lease, and "recovery-required" also needs
    /// a claim id.
    /// </summary>
    public bool Matches(EnterpriseCaptureClaimRequest request) =>
        request.IsValid && ClaimId == request.ClaimId && (
            Status == "claimed" && Lease?.Capture != null &&
                EnterpriseCaptureWorkContract.MatchesLease(request.TenantId, Lease) &&
                Lease.WorkspaceId == request.WorkspaceId &&
                Lease.ExecutionFamily == request.ExecutionFamily &&
                (request.RecoveryToken == null || Lease.LeaseToken == request.RecoveryToken) ||
            (Status is "empty" or "unavailable" or "capacity" ||
                Status == "recovery-required" && ClaimId != null) && Lease == null);
    public override string ToString() => "Capture claim result (authority omitted)";
}

public sealed record EnterpriseCaptureLeaseRequest(
    EnterpriseLeaseAuthorizationRequest Lease,
    EnterpriseCaptureWorkBinding Work,
    int AttemptNumber) {
    [JsonIgnore]
    public bool IsValid =>
        Lease?.Validate().Count == 0 && Lease == Lease.Normalize() &&
        EnterpriseCaptureWorkContract.IsValid(Work) &&
        Lease.TenantId == Work.Revision.TenantId &&
        AttemptNumber > 0;
    public override string ToString() => "Capture lease request (authority omitted)";
}

public sealed record EnterpriseCaptureLeaseInput(
    string LeaseId,
    int AttemptNumber,
    EnterpriseCaptureWorkBinding Work,
    byte[]? PlanUtf8,
    byte[]? OriginalWorkUtf8,
    WorkspaceRevisionLeaseClosureBinding? Closure) {
    public const int MaximumResponseBytes = 2 * 1024 * 1024;
    [JsonIgnore]
    public bool IsValid {
        get {
            try {
                WorkspaceRevisionText.RequireIdentity(LeaseId, 128);
                // Every payload must be present and parse, and the parsed plan and original work
                // must agree with Work.
                if (AttemptNumber < 1 || PlanUtf8 == null || OriginalWorkUtf8 == null ||
                    Closure == null ||
                    !EnterpriseDiscoveryCaptureContract.TryRead(PlanUtf8, out var plan) ||
                    !EnterpriseDiscoveryResultTransport.TryReadWorkBinding(OriginalWorkUtf8, out var original) ||
                    !EnterpriseCaptureWorkContract.MatchesInput(Work, plan, original))
                    return false;
                // Reading the closure may throw. Only the three caught exception types become
                // false; any other exception propagates.
                var read = Closure.ValidateAndRead();
                return read.RevisionRootSha256 == Work.RevisionRootSha256 &&
                    read.WorkInputSha256 == EnterpriseCaptureWorkContract.ComputeWorkInputSha256(Work);
            } catch (Exception ex) when (
                ex is ArgumentException or WorkspaceRevisionContractException or InvalidOperationException)
            { return false; }
        }
    }
    public bool Matches(EnterpriseCaptureLeaseRequest request) => request.IsValid && IsValid &&
        LeaseId == request.Lease.LeaseId && AttemptNumber == request.AttemptNumber && Work == request.Work;
    public override string ToString() => "Capture lease input (source and content omitted)";
}

public sealed record EnterpriseCaptureLeaseInputResult(
    string Status,
    EnterpriseCaptureLeaseInput? Input = null) {
    /// <summary>
    /// Any status other than "available" or "unavailable" never matches.
    /// </summary>
    public bool Matches(EnterpriseCaptureLeaseRequest request) => Status == "available"
        ? Input?.Matches(request) == true
        : Status == "unavailable" && Input == null;
    public override string ToString() => "Capture input result (source and content omitted)";
}
