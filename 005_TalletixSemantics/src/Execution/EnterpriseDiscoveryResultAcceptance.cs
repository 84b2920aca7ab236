/*
 * Holds a repository's verdict on a discovery result submission and checks whether that verdict
 * fits a given submission. A verdict matches only a valid request, and then either carries a
 * listed rejection status with no checkpoint or receipt, or is accepted with a checkpoint tied to
 * the request's work hash and attempt whose seal or batch replays idempotently.
 */
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryResultAcceptance(
    string Status,
    EnterpriseDiscoveryResultCheckpoint? Checkpoint = null,
    EnterpriseDiscoveryResultReceipt? Receipt = null)
{
    /// <summary>
    /// Kept out of JSON because it is derived from Status and Checkpoint.
    /// </summary>
    [JsonIgnore]
    public bool Accepted => (Status is "accepted" or "replayed") &&
                            EnterpriseDiscoveryResultContract.IsValid(Checkpoint);

    public bool Matches(EnterpriseDiscoveryResultSubmission? request)
    {
        if (request?.IsValid != true)
            return false;

        if (!Accepted)
        {
            return Status is "lease-denied" or "revision-unavailable" or "schema-invalid" or
                   "result-conflict" or "quota-exceeded" or "preparation-required" &&
                   Checkpoint is null &&
                   Receipt is null;
        }

        if (Checkpoint!.WorkInputSha256 != EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work) ||
            Checkpoint.AttemptNumber != request.AttemptNumber)
            return false;

        // A request without a Batch is a seal request, so its answer needs a sealed checkpoint and
        // no receipt.
        if (request.Batch is null)
        {
            return Receipt is null &&
                   Checkpoint.SealSha256 is not null &&
                   EnterpriseDiscoveryResultContract.Seal(Checkpoint, request.Seal).IdempotentReplay;
        }

        return EnterpriseDiscoveryResultContract.Append(Checkpoint, request.Batch, Receipt).IdempotentReplay;
    }

    public override string ToString() => "Discovery result acceptance: " + Status;
}
