/*
 * Defines enterprise capture command records and a lease repository that refuses every operation.
 * Each request record reports structural validity through an IsValid property, and the HTTP and
 * failure records derive a deterministic identity from their content and check whether an
 * acceptance result answers exactly that command. Every record overrides ToString with a fixed
 * string, so logging one never prints its fields. The repository reports itself unconfigured and
 * hands back faulted tasks, so callers see the failure when they await.
 */
namespace Talletix.Semantics.Execution;

using Talletix.Semantics.Audit;
using Talletix.Semantics.WorkspaceRevisions;
using System.Security.Cryptography;

/// <summary>Lease-gated command envelope (authority omitted).</summary>
public sealed record EnterpriseCaptureArtifactRequest(
    EnterpriseCaptureLeaseRequest Lease,
    WorkspaceRevisionArtifactDescriptor Artifact)
{
    /// <summary>Returns whether the command is structurally valid.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid
    {
        get
        {
            try
            {
                // A null Lease makes `?.IsValid` null, and `!= true` treats that as invalid, so
                // Artifact.Validate only runs once a valid lease and a non-null artifact exist.
                if (Lease?.IsValid != true || Artifact is null) return false;

                // A WorkspaceRevisionContractException thrown here becomes false below, while any
                // other exception type escapes the getter.
                Artifact.Validate();
                return true;
            }
            catch (WorkspaceRevisionContractException)
            {
                return false;
            }
        }
    }

    /// <summary>Redacted diagnostic.</summary>
    public override string ToString()
    {
        // Replaces the record-generated ToString, which would otherwise print every property,
        // including the lease.
        return "Capture artifact request (authority omitted)";
    }
}

/// <summary>Fail-closed storage used by containment composition roots.</summary>
public sealed class UnavailableEnterpriseCaptureLeaseRepository
    : IEnterpriseCaptureLeaseRepository
{
    /// <summary>
    /// Reporting false lets a composition root tell this storage apart from a working repository.
    /// </summary>
    public bool IsConfigured => false;

    /// <summary>
    /// Task.FromException returns an already-faulted task, so the InvalidOperationException
    /// surfaces when the task is awaited, not when the method is called.
    /// </summary>
    public Task<EnterpriseCaptureClaimResult> ClaimCaptureAsync(
        EnterpriseCaptureClaimRequest request,
        long authenticatedGeneration,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromException<EnterpriseCaptureClaimResult>(Unavailable());

    public Task<EnterpriseCaptureLeaseInputResult> ReadCaptureLeaseInputAsync(
        EnterpriseCaptureLeaseRequest request,
        long authenticatedGeneration,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromException<EnterpriseCaptureLeaseInputResult>(Unavailable());

    public Task<EnterpriseLeaseMutationResult> RenewCaptureLeaseAsync(
        EnterpriseCaptureLeaseRequest request,
        long authenticatedGeneration,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromException<EnterpriseLeaseMutationResult>(Unavailable());

    public Task<EnterpriseLeaseAuthorizationResult> AuthorizeCaptureLeaseAsync(
        EnterpriseCaptureLeaseRequest request,
        long authenticatedGeneration,
        OperationalAuditMutationContext audit,
        CancellationToken token = default) => Task.FromException<EnterpriseLeaseAuthorizationResult>(Unavailable());

    /// <summary>
    /// Builds a fresh exception for each call, so no faulted task shares an exception instance with
    /// another.
    /// </summary>
    private static InvalidOperationException Unavailable() =>
        new("Capture lease storage is unavailable.");
}

/// <summary>Streaming HTTP observation metadata (source and content omitted).</summary>
public sealed record EnterpriseHttpCaptureObservation(
    string PlanSha256,
    string RequestedUrl,
    string FinalUrl,
    int StatusCode,
    string MediaType,
    string SourceEncoding,
    string ObservedAt,
    IReadOnlyList<string> Redirects,
    string BodySha256,
    int BodyLength)
{
    public override string ToString()
    {
        return "HTTP capture observation (source and content omitted)";
    }
}

/// <summary>Unsealed HTTP capture submission (source and content omitted).</summary>
public sealed record EnterpriseHttpCaptureSubmission(
    EnterpriseCaptureLeaseRequest Request,
    EnterpriseHttpCaptureObservation Observation,
    byte[] BodyUtf8)
{
    /// <summary>Returns whether the submission is structurally valid.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => EnterpriseCaptureOutcomeContract.IsValid(this);

    /// <summary>Computes the deterministic immutable attempt identity.</summary>
    public string ComputeIdentity() =>
        EnterpriseCaptureOutcomeContract.HttpIdentity(this);

    /// <summary>Recalculates a definitive response for this exact request.</summary>
    public bool Matches(EnterpriseCaptureOutcomeAcceptance result)
    {
        // A pending result is never taken as definitive, and result.Matches must confirm both the
        // same lease request and the identity recomputed from this submission.
        if (result is null || result.Status == "pending" ||
            !result.Matches(Request, ComputeIdentity()))
            return false;

        // Precedence reads as `!Accepted || (receipt checks)`, so a matching rejection counts
        // without a receipt. An acceptance needs a receipt whose outcome, body hash and length
        // agree, and the length is compared with the actual byte array, not
        // Observation.BodyLength. For a 3-byte body, receipt.BodyLength must be 3.
        return !result.Accepted ||
            result.Receipt is { } receipt &&
            receipt.Outcome == EnterpriseCaptureOutcomeContract.Outcome(Observation) &&
            receipt.BodySha256 == Observation.BodySha256 &&
            receipt.BodyLength == BodyUtf8.Length;
    }

    public override string ToString()
    {
        return "HTTP capture submission (authority and content omitted)";
    }
}

/// <summary>Lease-bound capture failure command.</summary>
public sealed record EnterpriseCaptureFailureRequest(
    EnterpriseCaptureLeaseRequest Request,
    string FailureCode)
{
    /// <summary>Returns whether the failure is structurally valid.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => Request?.IsValid == true &&
        EnterpriseCaptureOutcomeContract.IsFailure(FailureCode);

    /// <summary>Computes the deterministic immutable attempt identity.</summary>
    public string ComputeIdentity()
    {
        // Because this throws, Matches also throws for an invalid failure whenever it reaches the
        // identity step, that is, when result is non-null and not pending.
        if (!IsValid) throw new ArgumentException("Invalid capture failure.");

        return EnterpriseCaptureOutcomeContract.CommandIdentity(
            Request, FailureCode, "");
    }

    /// <summary>Recalculates a definitive failure outcome for this request.</summary>
    public bool Matches(EnterpriseCaptureOutcomeAcceptance result)
    {
        if (result is null || result.Status == "pending" ||
            !result.Matches(Request, ComputeIdentity()))
            return false;

        // An accepted result must echo this failure code as its receipt outcome. A null receipt
        // gives null, which never equals the code, so the check returns false.
        return !result.Accepted || result.Receipt?.Outcome == FailureCode;
    }

    /// <summary>Redacted diagnostic.</summary>
    public override string ToString()
    {
        return "Capture failure (authority omitted)";
    }
}

/// <summary>Authority-bound immutable evidence read.</summary>
public sealed record EnterpriseCaptureOutcomeReadRequest(
    EnterpriseCaptureLeaseRequest Request,
    string OutcomeSha256)
{
    /// <summary>Returns whether the read request is structurally valid.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid
    {
        get
        {
            try
            {
                // The hash is checked first, so a malformed OutcomeSha256 returns false through
                // the catch even when Request is null. Otherwise a null Request falls to false
                // through `?? false`.
                WorkspaceRevisionHash.RequireSha256(OutcomeSha256);
                return Request?.IsValid ?? false;
            }
            catch (WorkspaceRevisionContractException)
            {
                return false;
            }
        }
    }

    /// <summary>Redacted diagnostic.</summary>
    public override string ToString()
    {
        return "Capture outcome read (authority omitted)";
    }
}
