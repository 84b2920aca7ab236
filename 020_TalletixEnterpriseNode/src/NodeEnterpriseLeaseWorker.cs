/*
 * Runs one leased extractor execution from admission to a reported outcome. ExecuteAsync registers
 * with the execution control and starts a renewal heartbeat bound to that registration. It records
 * audit intent, then chains preflight, workspace preparation, execution and the optional evidence
 * upload, output-preview upload and materialization, each of which turns a rejection into a
 * failure result instead of throwing. After stopping renewal it checks the lease snapshot, records
 * the audit outcome, durably owns a pending completion record before sending the completion, and
 * deletes that record once sending returns. Audit or durable-storage failures become suspension
 * outcomes, and the finally block releases ownership of any record whose deletion did not finish.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Artifacts;
using Talletix.Semantics.DataProducts;
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Owns the lifecycle of one leased enterprise extractor execution on the node:
/// pre-execution preflight, ownership-fenced execution registration, a
/// cancellation-chained renewal heartbeat, execution, an idempotent
/// completion attempt, and durable pending-completion recovery when the
/// authoritative terminal outcome cannot be delivered inline.
/// </summary>
public sealed class NodeEnterpriseLeaseWorker
{
    private readonly NodeEnterpriseLeaseExecutionControl _executionControl;
    private readonly NodeEnterpriseLeaseRenewalService _renewals;
    private readonly NodeEnterpriseLeaseExecutionPreflightService _preflight;
    private readonly NodeEnterpriseLeaseWorkspaceService _leaseWorkspaces;
    /// <summary>
    /// Holds the durable pending completion records; a record is owned before the completion is
    /// sent and deleted or released afterwards.
    /// </summary>
    private readonly NodeEnterprisePendingCompletionCoordinator _pendingCompletions;
    private readonly NodeEnterpriseCertificationExecutor _executor;
    private readonly NodeEnterpriseExecutionAuditService _audit;
    private readonly NodeEnterpriseLeaseCompletionClient _completionClient;

    /// <summary>
    /// Initializes the lease worker that coordinates preflight,
    /// staged execution, renewal, durable completion, and local cleanup.
    /// </summary>
    public NodeEnterpriseLeaseWorker(
        NodeEnterpriseLeaseExecutionControl executionControl,
        NodeEnterpriseLeaseRenewalService renewals,
        NodeEnterpriseLeaseExecutionPreflightService preflight,
        NodeEnterpriseLeaseWorkspaceService leaseWorkspaces,
        NodeEnterprisePendingCompletionCoordinator pendingCompletions,
        NodeEnterpriseCertificationExecutor executor,
        NodeEnterpriseExecutionAuditService audit,
        NodeEnterpriseLeaseCompletionClient completionClient)
    {
        _executionControl = executionControl;
        _renewals = renewals;
        _preflight = preflight;
        _leaseWorkspaces = leaseWorkspaces;
        _pendingCompletions = pendingCompletions;
        _executor = executor;
        _audit = audit;
        _completionClient = completionClient;
    }

    /// <summary>
    /// Returns Executed true only when the completion was accepted, even if the execution itself
    /// failed. Cancellation of serviceToken is rethrown; any other cancellation is reported as a
    /// lease failure.
    /// </summary>
    internal async Task<NodeEnterpriseLeaseWorkerOutcome> ExecuteAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        CancellationToken serviceToken)
    {
        // A null registration means the node would not admit another execution. The using
        // declaration disposes the registration at method exit, after the finally block below has
        // run.
        using var registration = _executionControl.TryRegister(serviceToken);
        if (registration is null)
        {
            // All-false with no codes tells the caller nothing ran and nothing was suspended.
            return new NodeEnterpriseLeaseWorkerOutcome(
                Executed: false,
                ExecutionSucceeded: false,
                FailureCode: null,
                SuppressionCode: null);
        }

        // Measures from just before audit intent to each outcome record; the elapsed milliseconds
        // go to RecordOutcome.
        var executionTimer = Stopwatch.StartNew();
        NodeEnterpriseLeaseWorkspace? leaseWorkspace = null;
        // Set only after OwnNewAsync succeeds; the finally block uses it together with
        // durableCompletionDelivered to decide whether to release ownership.
        NodeEnterprisePendingCompletion? ownedCompletion = null;
        var durableCompletionDelivered = false;
        // Renewal starts before any work so the heartbeat covers every step. The cancellation
        // handler below reads this renewal's snapshot for the failure reason.
        var renewal = _renewals.Start(client, tenantId, nodeId, lease, registration);
        try
        {
            try
            {
                // Intent must be recorded before any work; if it cannot be, the lease is suspended
                // and nothing runs, while finally still stops renewal.
                _audit.RecordIntent(lease);
            }
            catch
            {
                return Suspend("audit-intent-unavailable");
            }

            NodeEnterpriseLeaseExecutionResult executionResult;
            var preflightResult = await _preflight
                .PreflightForExecutionAsync(lease, registration.Token, true)
                .ConfigureAwait(false);
            // A rejected preflight and an accepted one without data are treated alike. The failure
            // still flows on to audit and completion, so a failed terminal outcome is reported
            // rather than dropped.
            if (!preflightResult.Accepted
                || preflightResult.Preflight is null)
            {
                executionResult = Failure(
                    preflightResult.FailureCode ?? "execution-preflight-failed",
                    lease);
            }
            else
            {
                // A workspace is prepared only after an accepted preflight.
                var workspaceResult = await _leaseWorkspaces
                    .PrepareAsync(lease, preflightResult.Preflight, registration.Token)
                    .ConfigureAwait(false);
                if (!workspaceResult.Accepted
                    || workspaceResult.Workspace is null)
                {
                    executionResult = Failure(
                        workspaceResult.FailureCode ?? "lease-workspace-failed",
                        lease);
                }
                else
                {
                    // Assigned only on success, so cleanup later runs only for a workspace that
                    // actually exists.
                    leaseWorkspace = workspaceResult.Workspace;
                    executionResult = await _executor.ExecuteAsync(
                        lease,
                        preflightResult.Preflight,
                        leaseWorkspace,
                        registration.Token).ConfigureAwait(false);
                    // The three post-execution stages run in this order and each may replace the
                    // result. A failure produced by an upload carries no Materialization, so
                    // MaterializeIfRequiredAsync then skips the server call.
                    executionResult = await UploadEvidenceIfRequiredAsync(
                        client,
                        tenantId,
                        nodeId,
                        lease,
                        executionResult,
                        renewal,
                        registration.Token).ConfigureAwait(false);
                    executionResult = await UploadOutputPreviewIfRequiredAsync(
                        client,
                        tenantId,
                        nodeId,
                        lease,
                        executionResult,
                        renewal,
                        registration.Token).ConfigureAwait(false);
                    executionResult = await MaterializeIfRequiredAsync(
                        client,
                        tenantId,
                        nodeId,
                        lease,
                        executionResult,
                        registration.Token).ConfigureAwait(false);
                }
            }

            // The registration is cancelled and renewal stopped before reading the snapshot, so
            // the snapshot reflects the heartbeat's final state. Later calls use serviceToken or
            // CancellationToken.None because registration.Token is now cancelled. The finally
            // block repeats both calls.
            registration.Cancel();
            await renewal.StopAsync().ConfigureAwait(false);

            var snapshot = renewal.GetSnapshot();
            // If the lease was lost, no completion is sent. Only the failure is audited, and the
            // caller gets a plain not-executed outcome.
            if (!snapshot.Valid)
            {
                var suppressedFailure = Failure(
                    snapshot.FailureCode ?? "lease-lost",
                    lease);
                return TryRecordOutcome(
                    lease,
                    suppressedFailure,
                    executionTimer.ElapsedMilliseconds)
                    ? new NodeEnterpriseLeaseWorkerOutcome(
                        Executed: false,
                        ExecutionSucceeded: false,
                        FailureCode: null,
                        SuppressionCode: null)
                    : Suspend("audit-outcome-unavailable");
            }

            // The outcome is audited before a pending record exists, so an audit failure suspends
            // without leaving anything to release.
            if (!TryRecordOutcome(lease, executionResult, executionTimer.ElapsedMilliseconds))
            {
                return Suspend("audit-outcome-unavailable");
            }

            // The idempotency key depends only on node, lease and attempt number, so any resend of
            // this completion carries the same key.
            var request = CreateCompletionRequest(
                tenantId,
                nodeId,
                lease,
                executionResult);
            NodeEnterprisePendingCompletion ownedRecord;
            try
            {
                // The record is persisted before sending, so a copy of the request exists if
                // delivery does not finish. Its expiry is the lease expiry taken from the renewal
                // snapshot.
                var owned = await _pendingCompletions.OwnNewAsync(
                        request,
                        lease.WorkspaceId,
                        leaseWorkspace?.LeaseIdentityHash,
                        snapshot.ExpiresAt,
                        serviceToken)
                    .ConfigureAwait(false);
                ownedRecord = owned.Record;
                ownedCompletion = ownedRecord;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                    or InvalidDataException or CryptographicException)
            {
                // Only these four storage and crypto exception types become a suspension; other
                // exceptions reach the outer handlers and finally.
                return Suspend("pending-completion-unavailable");
            }

            // Retries are bounded by the lease expiry from the snapshot. Whether the completion
            // was accepted or rejected, the pending record is deleted next.
            var completion = await _completionClient.CompleteWithRetryAsync(
                    client,
                    request,
                    snapshot.ExpiresAt,
                    serviceToken)
                .ConfigureAwait(false);
            // A null row count means the delete hit a storage error. The method suspends, and
            // because durableCompletionDelivered is still false, finally releases ownership of the
            // record.
            var deletedRows = await TryDeleteOwnedCompletionAsync(ownedRecord)
                .ConfigureAwait(false);
            if (deletedRows is null)
            {
                return Suspend("pending-completion-unavailable");
            }
            // From here on the record is gone, so finally must not release it.
            durableCompletionDelivered = true;

            // A rejected completion is reported as completion-rejected, and the workspace is left
            // in place without cleanup.
            if (!completion.Accepted)
            {
                return new NodeEnterpriseLeaseWorkerOutcome(
                    Executed: false,
                    ExecutionSucceeded: false,
                    FailureCode: "completion-rejected",
                    SuppressionCode: null);
            }

            if (leaseWorkspace is not null)
            {
                // Cleanup gets CancellationToken.None so service shutdown does not interrupt it
                // after an accepted completion.
                await _leaseWorkspaces
                    .CleanupAsync(leaseWorkspace, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            return new NodeEnterpriseLeaseWorkerOutcome(
                Executed: true,
                ExecutionSucceeded: executionResult.Succeeded,
                FailureCode: executionResult.FailureCode,
                SuppressionCode: null);
        }
        catch (OperationCanceledException) when (serviceToken.IsCancellationRequested)
        {
            // Shutdown cancellation propagates to the caller; finally still releases any owned
            // record and stops renewal.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation came from the registration token and is treated as lease
            // loss. The reason comes from the renewal snapshot, with lease-lost as the default.
            var reason = renewal.GetSnapshot().FailureCode ?? "lease-lost";
            var failure = Failure(reason, lease);
            return TryRecordOutcome(lease, failure, executionTimer.ElapsedMilliseconds)
                ? new NodeEnterpriseLeaseWorkerOutcome(
                    Executed: false,
                    ExecutionSucceeded: false,
                    FailureCode: reason,
                    SuppressionCode: null)
                : Suspend("audit-outcome-unavailable");
        }
        finally
        {
            // Ownership is released only for a record that was owned but not deleted, for example
            // after an exception or a failed delete.
            if (ownedCompletion is not null && !durableCompletionDelivered)
            {
                _pendingCompletions.ReleaseOwnership(ownedCompletion);
            }

            // Covers early returns and exceptions; on the normal path these calls repeat the ones
            // made after execution.
            registration.Cancel();
            await renewal.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies only when the lease requires extractor-evidence-upload-v1. Missing evidence turns a
    /// success into a failure but leaves an existing failure unchanged. If the upload fails, the
    /// evidence is dropped, because Failure is called without it.
    /// </summary>
    private async Task<NodeEnterpriseLeaseExecutionResult> UploadEvidenceIfRequiredAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionResult result,
        NodeEnterpriseLeaseRenewal renewal,
        CancellationToken cancellationToken)
    {
        if (!RequiresCertificationEvidence(lease))
        {
            return result;
        }

        if (result.CertificationEvidence is null)
        {
            return result.Succeeded
                ? Failure("evidence-artifact-unavailable", lease)
                : result;
        }

        try
        {
            await UploadCertificationEvidenceWithRetryAsync(
                    client,
                    tenantId,
                    nodeId,
                    lease,
                    result.CertificationEvidence,
                    renewal,
                    cancellationToken)
                .ConfigureAwait(false);
            return result;
        }
        catch (EnterpriseNodeClientException exception)
        {
            return Failure(EvidenceUploadFailureCode(exception), lease);
        }
    }

    /// <summary>
    /// Calls the server only for a successful result that carries a materialization request.
    /// Certification evidence is kept on both the success and the failure branch.
    /// </summary>
    private static async Task<NodeEnterpriseLeaseExecutionResult> MaterializeIfRequiredAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionResult result,
        CancellationToken cancellationToken)
    {
        if (!result.Succeeded || result.Materialization is null)
        {
            return result;
        }

        var certificationEvidence = result.CertificationEvidence;
        try
        {
            var materialization = await client.MaterializeAsync(
                    new EnterpriseLeaseMaterializationRequest(
                        tenantId,
                        nodeId,
                        lease.LeaseId,
                        lease.LeaseToken,
                        result.Materialization.BatchId,
                        result.Materialization.ObservedAt,
                        result.Materialization.ExtractorOutput),
                    cancellationToken)
                .ConfigureAwait(false);
            // Acceptance alone is not enough: a null BatchSha256 is also treated as rejection,
            // since the success result uses it as its digest.
            return materialization.Accepted && materialization.BatchSha256 is not null
                ? MaterializationSuccess(materialization, certificationEvidence)
                : Failure(
                    materialization.FailureCode ?? "materialization-rejected",
                    lease,
                    certificationEvidence);
        }
        catch (EnterpriseNodeClientException exception)
        {
            return Failure(
                MaterializationFailureCode(exception), lease, certificationEvidence);
        }
    }

    private async Task<NodeEnterpriseLeaseExecutionResult> UploadOutputPreviewIfRequiredAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionResult result,
        NodeEnterpriseLeaseRenewal renewal,
        CancellationToken cancellationToken)
    {
        // A null capability list makes the comparison false, so the preview stage is skipped.
        if (lease.RequiredCapabilities?.Contains(
            "extractor-output-preview-v1",
            StringComparer.Ordinal) != true)
        {
            return result;
        }

        // Missing preview data fails a successful result; an already failed result passes through
        // unchanged.
        if (result.OutputPreview is null)
        {
            return result.Succeeded
                ? Failure("output-preview-unavailable", lease)
                : result;
        }

        try
        {
            await UploadTypedArtifactWithRetryAsync(
                    client,
                    tenantId,
                    nodeId,
                    lease,
                    result.OutputPreview.Serialize(),
                    "extractor-output-preview-v1",
                    "execution-export-v1",
                    "application/vnd.talletix.extractor-output-preview+json",
                    renewal,
                    cancellationToken)
                .ConfigureAwait(false);
            return result;
        }
        catch (EnterpriseNodeClientException)
        {
            // Every client error maps to one code, whatever its status.
            return Failure("output-preview-upload-failed", lease);
        }
    }

    private static Task UploadCertificationEvidenceWithRetryAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        EnterpriseExtractorCertificationEvidenceArtifact artifact,
        NodeEnterpriseLeaseRenewal renewal,
        CancellationToken cancellationToken)
    {
        // Evidence uses the shared retrying uploader with its own artifact id, kind and media
        // type.
        return UploadTypedArtifactWithRetryAsync(
            client,
            tenantId,
            nodeId,
            lease,
            artifact.SerializeToUtf8Bytes(),
            "extractor-certification-evidence-v1",
            "extractor-evidence-v1",
            "application/vnd.talletix.extractor-certification-evidence+json",
            renewal,
            cancellationToken);
    }

    private static async Task UploadTypedArtifactWithRetryAsync(
        IEnterpriseNodeControlPlaneClient client,
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        byte[] bytes,
        string artifactId,
        string kind,
        string mediaType,
        NodeEnterpriseLeaseRenewal renewal,
        CancellationToken cancellationToken)
    {
        // Lowercase hex SHA-256 of the exact bytes, computed once and sent with the byte length on
        // every attempt.
        var checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var request = new EnterpriseLeaseArtifactUploadRequest(
            tenantId,
            nodeId,
            lease.LeaseId,
            lease.LeaseToken,
            artifactId,
            kind,
            mediaType,
            checksum,
            bytes.Length);
        EnterpriseNodeClientException? last = null;
        // Up to three attempts. A retryable failure on attempt 0 waits 1 s, on attempt 1 waits 2
        // s, and on attempt 2 it is rethrown. Before attempts 1 and 2 the loop stops if the lease
        // expiry has passed.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0 && DateTimeOffset.UtcNow >= renewal.GetSnapshot().ExpiresAt)
            {
                break;
            }

            try
            {
                // A fresh read-only stream over the same bytes is created on each attempt, so a
                // retry always starts from position zero.
                using var content = new MemoryStream(bytes, writable: false);
                await client.UploadArtifactAsync(request, content, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (EnterpriseNodeClientException exception)
            {
                last = exception;
                // Non-retryable statuses are rethrown at once without waiting.
                if (!IsRetryableEvidenceUpload(exception) || attempt >= 2)
                {
                    throw;
                }

                await Task.Delay(TimeSpan.FromSeconds(attempt + 1), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // After the expiry break, the most recent retryable failure is rethrown to the caller.
        throw last ?? new EnterpriseNodeClientException(
            null,
            "Enterprise certification evidence upload was unavailable.",
            null);
    }

    /// <summary>
    /// Returns the deleted row count, or null when the delete throws IOException,
    /// UnauthorizedAccessException or InvalidDataException. CancellationToken.None keeps shutdown
    /// from interrupting the delete.
    /// </summary>
    private async Task<int?> TryDeleteOwnedCompletionAsync(
        NodeEnterprisePendingCompletion record)
    {
        try
        {
            return await _pendingCompletions.DeleteOwnedAsync(record, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any exception from the audit service yields false; callers turn that into an
    /// audit-outcome-unavailable suspension.
    /// </summary>
    private bool TryRecordOutcome(
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionResult result,
        long durationMs)
    {
        try
        {
            _audit.RecordOutcome(
                lease,
                result.Succeeded,
                result.ItemCount,
                durationMs);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a failed result whose summary depends only on the mode and the code. The mode comes
    /// from the lease capabilities, or is quick when none resolves. The digest is SHA-256 over the
    /// summary's UTF-8 bytes, so the same code and mode always give the same digest.
    /// </summary>
    private static NodeEnterpriseLeaseExecutionResult Failure(
        string code,
        EnterpriseLeaseGrant? lease = null,
        EnterpriseExtractorCertificationEvidenceArtifact? certificationEvidence = null)
    {
        var mode = EnterpriseExtractorCertificationCapabilities.TryResolveMode(
            lease?.RequiredCapabilities,
            out var requestedMode)
            ? requestedMode
            : "quick";
        var summary = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            artifactType = EnterpriseExtractorCertificationCapabilities.ContractForMode(mode),
            outcome = "failed",
            mode,
            code,
            recordsObserved = 0,
        });
        var digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(summary))).ToLowerInvariant();
        return new NodeEnterpriseLeaseExecutionResult(
            Succeeded: false,
            FailureCode: code,
            ResultDigest: digest,
            ItemCount: 0,
            Summary: summary,
            Materialization: null,
            CertificationEvidence: certificationEvidence,
            OutputPreview: null);
    }

    /// <summary>
    /// Builds the success result from the server's materialization reply. Callers pass only replies
    /// with a non-null BatchSha256, which becomes the digest. The checked cast throws
    /// OverflowException if AcceptedCount exceeds int range. Materialization is null on the
    /// returned result.
    /// </summary>
    private static NodeEnterpriseLeaseExecutionResult MaterializationSuccess(
        EnterpriseLeaseMaterializationResult result,
        EnterpriseExtractorCertificationEvidenceArtifact? certificationEvidence)
    {
        var summary = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            artifactType = "data-product-materialization-v1",
            outcome = "succeeded",
            dataProductId = result.DataProductId,
            dataProductRevisionId = result.DataProductRevisionId,
            pipelineId = result.PipelineId,
            recordSchemaRevisionId = result.RecordSchemaRevisionId,
            batchId = result.BatchId,
            batchSha256 = result.BatchSha256,
            acceptedCount = result.AcceptedCount,
            currentUpdatedCount = result.CurrentUpdatedCount,
            idempotentReplay = result.IdempotentReplay,
        });
        return new NodeEnterpriseLeaseExecutionResult(
            Succeeded: true,
            FailureCode: null,
            ResultDigest: result.BatchSha256!,
            ItemCount: checked((int)result.AcceptedCount),
            Summary: summary,
            Materialization: null,
            CertificationEvidence: certificationEvidence,
            OutputPreview: null);
    }

    /// <summary>
    /// Exact ordinal match; a null capability list means evidence is not required.
    /// </summary>
    private static bool RequiresCertificationEvidence(EnterpriseLeaseGrant lease)
        => lease.RequiredCapabilities?.Contains(
            "extractor-evidence-upload-v1",
            StringComparer.Ordinal) == true;

    /// <summary>
    /// Only 408, 429, 502, 503 and 504 are retried; any other status ends the upload at once.
    /// </summary>
    private static bool IsRetryableEvidenceUpload(
        EnterpriseNodeClientException exception)
        => exception.StatusCode is HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Statuses without their own code, including 408, 502 and 504, fall back to
    /// evidence-upload-transport.
    /// </summary>
    private static string EvidenceUploadFailureCode(
        EnterpriseNodeClientException exception)
        => exception.StatusCode switch
        {
            HttpStatusCode.Conflict => "evidence-upload-conflict",
            HttpStatusCode.UnprocessableEntity => "evidence-upload-validation-rejected",
            HttpStatusCode.Forbidden => "evidence-upload-forbidden",
            HttpStatusCode.TooManyRequests => "evidence-upload-rate-limited",
            HttpStatusCode.ServiceUnavailable => "evidence-upload-unavailable",
            _ => "evidence-upload-transport",
        };

    /// <summary>
    /// Unlisted statuses fall back to materialization-transport.
    /// </summary>
    private static string MaterializationFailureCode(
        EnterpriseNodeClientException exception)
        => exception.StatusCode switch
        {
            HttpStatusCode.Conflict => "materialization-conflict",
            HttpStatusCode.UnprocessableEntity => "materialization-validation-rejected",
            HttpStatusCode.ServiceUnavailable => "materialization-unavailable",
            HttpStatusCode.Forbidden => "materialization-forbidden",
            _ => "materialization-transport",
        };

    /// <summary>
    /// The completion copies the result's outcome, digest, count and summary, and carries the lease
    /// token alongside the deterministic idempotency key.
    /// </summary>
    private static EnterpriseLeaseCompletionRequest CreateCompletionRequest(
        string tenantId,
        string nodeId,
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionResult result)
    {
        var completionKey = CreateCompletionKey(nodeId, lease);
        return new EnterpriseLeaseCompletionRequest(
            TenantId: tenantId,
            NodeId: nodeId,
            LeaseId: lease.LeaseId,
            LeaseToken: lease.LeaseToken,
            IdempotencyKey: completionKey,
            Succeeded: result.Succeeded,
            ResultDigest: result.ResultDigest,
            ItemCount: result.ItemCount,
            Summary: result.Summary);
    }

    /// <summary>
    /// Joins node id, lease id and invariant-culture attempt number with newlines, then hashes. For
    /// node n1, lease L7 and attempt 2 the input is n1, L7 and 2 on three lines, and a different
    /// attempt gives a different key.
    /// </summary>
    private static string CreateCompletionKey(
        string nodeId,
        EnterpriseLeaseGrant lease)
    {
        Span<string> parts =
        [
            nodeId,
            lease.LeaseId,
            lease.AttemptNumber.ToString(CultureInfo.InvariantCulture),
        ];
        var input = string.Join('\n', parts);
        return "node-completion-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>
    /// A suspension reports nothing executed and no failure code, only the suspension code.
    /// </summary>
    private static NodeEnterpriseLeaseWorkerOutcome Suspend(string code)
        => new(false, false, null, code);
}
