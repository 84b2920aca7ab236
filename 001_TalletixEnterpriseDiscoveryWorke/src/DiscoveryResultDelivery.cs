/*
 * Resumes delivery of spooled discovery results. The work binding is validated and rebuilt through
 * a JSON round trip, and its digest locates the sealed spool record. A recovery offer then goes to
 * the control plane, and the reply decides the next step. On "authorized", batches are replayed
 * from the spool cursor, each wrapped with the offer and grant hashes and acknowledged in the
 * spool before the cursor moves. After the last batch the seal itself is submitted and
 * acknowledged, and any response that does not match its request throws instead of advancing.
 */
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Enterprise.DiscoveryWorker;

/// <summary>
/// Recovers, authorizes, and submits immutable discovery result batches.
/// </summary>
public class DiscoveryResultDelivery
{
    private readonly DiscoveryResultSpool _spool;
    private readonly IEnterpriseNodeControlPlaneClient _client;

    public DiscoveryResultDelivery(DiscoveryResultSpool spool, IEnterpriseNodeControlPlaneClient client)
    {
        _spool = spool;
        _client = client;
    }

    /// <summary>
    /// Resumes delivery of a sealed discovery result once the control plane authorizes it.
    /// </summary>
    public async Task<DiscoveryResultDeliveryOutcome> RecoverAsync(
        EnterpriseLeaseAuthorizationRequest lease,
        EnterpriseDiscoveryWorkBinding work,
        int attempt,
        int maximumPackets = 32,
        CancellationToken token = default)
    {
        // Freeze runs before hashing, so the digest covers the rebuilt copy rather than the
        // caller's object.
        work = Freeze(lease, work, maximumPackets);
        var digest = EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work);
        // A missing seal for this digest and attempt means there is nothing complete to deliver
        // yet, so nothing is offered.
        var seal = await _spool.ReadSealAsync(digest, attempt, token);
        if (seal is null)
            return new DiscoveryResultDeliveryOutcome("waiting-for-invocation", 0, 0);
        // This cursor supplies the next batch sequence and the running record count that the
        // replay starts from.
        var cursor = await _spool.BeginDeliveryAsync(lease, digest, attempt, token);
        var offer = new EnterpriseDiscoveryDeliveryRecoveryOffer(
            new EnterpriseDiscoveryResultSubmission(lease, work, attempt, Seal: seal));
        var response = await _client.OfferDiscoveryDeliveryRecoveryAsync(offer, token)
            ?? throw Invalid();
        if (!response.Matches(offer))
            throw Invalid();
        if (response.Checkpoint is not null)
            await _spool.ValidateDeliveryCheckpointAsync(lease, response.Checkpoint, token);
        // The control plane already holds the seal, so no packets are sent and the record count
        // comes from the offer's expected seal.
        if (response.Status == "already-sealed")
            return new DiscoveryResultDeliveryOutcome("accepted", 0, offer.Expected.RecordCount);
        // Only "authorized" triggers a replay, and every other status is returned as-is with the
        // cursor's record count.
        return response.Status == "authorized"
            ? await DeliverCoreAsync(
                lease,
                work,
                attempt,
                seal,
                cursor,
                maximumPackets,
                (request, cancellation) => _client.SubmitRecoveredDiscoveryResultAsync(
                    new EnterpriseDiscoveryDeliveryRecoverySubmission(
                        request,
                        response.OfferSha256,
                        response.GrantSha256),
                    cancellation),
                token)
            : new DiscoveryResultDeliveryOutcome(response.Status, 0, cursor.RecordCount);
    }

    private static EnterpriseDiscoveryWorkBinding Freeze(
        EnterpriseLeaseAuthorizationRequest lease,
        EnterpriseDiscoveryWorkBinding work,
        int maximumPackets)
    {
        // A null lease makes Count null, and null is not 0, so it throws, as does a null work.
        // Short-circuiting therefore never reaches TenantId on null.
        if (maximumPackets is < 1 or > 128 || lease?.Validate().Count != 0 ||
            work?.IsValid != true || lease.TenantId != work.Revision.TenantId)
            throw Invalid();
        // The JSON round trip yields a separate instance capped at 131072 bytes, and that instance
        // is validated again before use.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(work);
        if (bytes.Length > 131072)
            throw Invalid();
        work = JsonSerializer.Deserialize<EnterpriseDiscoveryWorkBinding>(bytes)
            ?? throw Invalid();
        return work.IsValid ? work : throw Invalid();
    }

    private async Task<DiscoveryResultDeliveryOutcome> DeliverCoreAsync(
        EnterpriseLeaseAuthorizationRequest lease,
        EnterpriseDiscoveryWorkBinding work,
        int attempt,
        EnterpriseDiscoveryResultSeal seal,
        EnterpriseDiscoveryResultCheckpoint cursor,
        int maximumPackets,
        Func<EnterpriseDiscoveryResultSubmission, CancellationToken, Task<EnterpriseDiscoveryResultAcceptance>> submit,
        CancellationToken token)
    {
        var digest = seal.WorkInputSha256;
        var submitted = 0;
        // Each call sends at most maximumPackets batches. With BatchCount 100, NextSequence 40 and
        // a maximum of 32, batches 40 to 71 go out and "pending" returns with 32 submitted.
        while (cursor.NextSequence < seal.BatchCount && submitted < maximumPackets)
        {
            var batch = await _spool.ReadBatchAsync(digest, attempt, cursor.NextSequence, token)
                ?? throw Invalid();
            var request = new EnterpriseDiscoveryResultSubmission(lease, work, attempt, batch);
            var response = await submit(request, token);
            // The packet is counted before validation, so a rejected or mismatched packet still
            // counts as submitted.
            submitted++;
            ValidateResponse(request, response);
            if (!response.Accepted)
                return new DiscoveryResultDeliveryOutcome(response.Status, submitted, cursor.RecordCount);
            // Only the spool's acknowledgment advances the cursor, so a failure before this line
            // leaves the batch to be resent.
            cursor = await _spool.AcknowledgeDeliveryAsync(request, response, token);
        }
        if (cursor.NextSequence < seal.BatchCount)
            return new DiscoveryResultDeliveryOutcome("pending", submitted, cursor.RecordCount);
        // The seal is sent only once every batch has been acknowledged.
        var sealing = new EnterpriseDiscoveryResultSubmission(lease, work, attempt, Seal: seal);
        var sealed1 = await submit(sealing, token);
        ValidateResponse(sealing, sealed1);
        if (!sealed1.Accepted)
            return new DiscoveryResultDeliveryOutcome(sealed1.Status, submitted, cursor.RecordCount);
        cursor = await _spool.AcknowledgeDeliveryAsync(sealing, sealed1, token);
        return new DiscoveryResultDeliveryOutcome("accepted", submitted,
            cursor.RecordCount);
    }

    private static void ValidateResponse(
        EnterpriseDiscoveryResultSubmission request,
        EnterpriseDiscoveryResultAcceptance? response)
    {
        // A null or mismatched response, or "preparation-required", stops delivery.
        if (response?.Matches(request) != true ||
            response.Status == "preparation-required")
            throw Invalid();
    }

    private static InvalidDataException Invalid() => new("Discovery result delivery cannot advance safely.");
}
