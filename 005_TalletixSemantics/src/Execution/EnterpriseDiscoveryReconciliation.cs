/*
 * Checks and identifies a worker's completion of leased discovery work, and checks the outcome and
 * receipt recorded for it. A request is valid only when its seal is a SHA-256 value, its record
 * count parses as a position, its lease and work pass their own checks, both name one tenant and
 * the attempt number is positive. ComputeIdentity digests these fields into the redelivery
 * identity. A receipt copies a request's fields and that identity. Its Matches accepts a
 * reconciled receipt only if its outcome recomputes against the receipt's seal, and any other
 * receipt only with no outcome and one of four listed statuses.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Completion of leased discovery work with its seal and record count.</summary>
public sealed record EnterpriseDiscoveryCompletionRequest(
    EnterpriseLeaseAuthorizationRequest Lease,
    EnterpriseDiscoveryWorkBinding Work,
    int AttemptNumber,
    string SealSha256,
    string RecordCount)
{
    /// <summary>Whether lease, work, attempt, seal, and record count are well formed and share one tenant.</summary>
    [JsonIgnore]
    public bool IsValid
    {
        get
        {
            try
            {
                // Each format check throws rather than returning false; the catch below turns the
                // two caught exception types into an invalid result.
                WorkspaceRevisionHash.RequireSha256(SealSha256);
                EnterpriseDiscoveryTransferContract.Position(RecordCount);
                // A null Lease gives a null count that never equals 0, and `&&` stops there, so
                // the tenant comparison only runs when Lease and Work are both present.
                return Lease?.Validate().Count == 0 && Work?.IsValid == true
                    && Lease.TenantId == Work.Revision.TenantId && AttemptNumber > 0;
            }
            catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException)
            {
                return false;
            }
        }
    }
    /// <summary>Canonical redelivery identity.</summary>
    public string ComputeIdentity()
    {
        // Because this throws on an invalid request, a receipt cannot be created from one; callers
        // should test IsValid first, as the receipt's Matches does.
        if (!IsValid)
        {
            throw new ArgumentException("Invalid discovery completion request.");
        }
        // The leading tag keeps these digests apart from other inputs. The work is folded in
        // through its input hash, and the attempt is formatted with the invariant culture so the
        // identity does not change with the current culture.
        return WorkspaceRevisionWorkInputDigest.Compute([
            "discovery-worker-completion-v1", Lease.TenantId, Lease.NodeId, Lease.LeaseId,
            EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(Work),
            AttemptNumber.ToString(CultureInfo.InvariantCulture), SealSha256, RecordCount]);
    }
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every property, lease
    /// included.
    /// </summary>
    public override string ToString() => "Discovery completion request (authority omitted)";
}

/// <summary>Recomputable terminal evidence of a discovery completion.</summary>
public sealed record EnterpriseDiscoveryCompletionOutcome(
    string TransferSha256,
    string HeadSha256,
    string CompletionSha256,
    string Status,
    string RoutedCount,
    string CompletedCount,
    string FailedCount)
{
    /// <summary>Recompute the routed total and the completion hash for a seal.</summary>
    public bool Matches(string seal)
    {
        try
        {
            var completed = EnterpriseDiscoveryTransferContract.Position(CompletedCount);
            var failed = EnterpriseDiscoveryTransferContract.Position(FailedCount);
            // The sum is checked, so an overflow throws and yields false. For example, completed 3
            // and failed 2 need routed 5. Only then is the completion hash recomputed with the
            // caller's seal, and it must equal the stored one.
            return checked(completed + failed) == EnterpriseDiscoveryTransferContract.Position(RoutedCount)
                && CompletionSha256 == EnterpriseDiscoveryReconciliationContract.Completion(
                    TransferSha256, seal, HeadSha256, completed, failed, Status);
        }
        catch (Exception exception) when (exception is ArgumentException
            or OverflowException or WorkspaceRevisionContractException)
        {
            return false;
        }
    }
    public override string ToString() => "Discovery terminal outcome (identities omitted)";
}

/// <summary>Outcome receipt keyed by the lease and sealed discovery work.</summary>
public sealed record EnterpriseDiscoveryCompletionReceipt(
    string LeaseId,
    string WorkInputSha256,
    int AttemptNumber,
    string SealSha256,
    string RecordCount,
    string RequestSha256,
    string Status,
    EnterpriseDiscoveryCompletionOutcome? Outcome = null)
{
    /// <summary>Whether the completion was reconciled.</summary>
    [JsonIgnore] public bool Reconciled => Status == "reconciled";

    /// <summary>Project a discovery-specific receipt from a request.</summary>
    public static EnterpriseDiscoveryCompletionReceipt Create(
        EnterpriseDiscoveryCompletionRequest request,
        string status,
        EnterpriseDiscoveryCompletionOutcome? outcome = null) => new(
            request.Lease.LeaseId,
            EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work),
            request.AttemptNumber,
            request.SealSha256,
            request.RecordCount,
            request.ComputeIdentity(),
            status,
            outcome);

    /// <summary>Whether the receipt is the declared close of a concrete request.</summary>
    public bool Matches(EnterpriseDiscoveryCompletionRequest? request) => request?.IsValid == true
        && LeaseId == request.Lease.LeaseId && WorkInputSha256 == EnterpriseDiscoveryWorkContract.
            ComputeWorkInputSha256(request.Work) && AttemptNumber == request.AttemptNumber
        && SealSha256 == request.SealSha256 && RecordCount == request.RecordCount
        && RequestSha256 == request.ComputeIdentity() && (Reconciled
            ? Outcome?.Matches(SealSha256) == true
            : Outcome is null && Status is "pending" or "lease-denied" or "conflict" or "unavailable");
    /// <summary>Authority omitted from diagnostics.</summary>
    public override string ToString() => "Discovery completion receipt (identities omitted)";
}
