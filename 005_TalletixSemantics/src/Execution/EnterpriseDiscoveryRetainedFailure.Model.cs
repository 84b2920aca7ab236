/*
 * Defines the records for a retained discovery failure: the subject whose fields the server pins,
 * the posture used for compare-and-swap checks, the client's choice of reason, and the command
 * that carries that choice. Each Validate throws ArgumentException, or whatever the called helpers
 * throw, on bad input. Each Identity runs Validate before hashing, so a digest is built only from
 * checked values. The command's identity folds in the subject's identity, chaining the two
 * digests. Subject.Matches compares a completion request field by field against the pinned values
 * and turns the two validation exception types into false.
 */
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Server-selected retained close bytes; clients only nominate a reason.</summary>
public sealed record EnterpriseDiscoveryRetainedFailureSubject(
    EnterpriseDiscoveryHandoffJob Job, string RevisionRootSha256,
    string StagePlanSha256, string StageArtifactSha256,
    string NodeId, string LeaseId, string SealSha256,
    string SourceRecordCount)
{
    public void Validate()
    {
        // Job is null-checked before Job.Validate, so a missing job surfaces as ArgumentException
        // rather than NullReferenceException.
        if (Job is null) throw new ArgumentException("Missing retained discovery subject.");
        Job.Validate();
        // Only the four digest fields are checked as SHA-256; SourceRecordCount is checked
        // separately below.
        foreach (var digest in new[] {
            RevisionRootSha256, StagePlanSha256, StageArtifactSha256, SealSha256 }) {
            WorkspaceRevisionHash.RequireSha256(digest);
        }
        WorkspaceRevisionText.RequireIdentity(NodeId, 128);
        WorkspaceRevisionText.RequireIdentity(LeaseId, 128);
        // The return value is discarded; this call only rejects a count that Position does not
        // accept.
        EnterpriseDiscoveryTransferContract.Position(SourceRecordCount);
    }

    public string Identity()
    {
        Validate();
        // The versioned label comes first and the fields follow in a fixed order, so reordering
        // the arguments or changing the label gives a different identity for the same subject.
        return WorkspaceRevisionWorkInputDigest.Compute(
            "discovery-retained-failure-subject-v1",
            Job.Revision.TenantId, Job.Revision.WorkspaceId,
            Job.Revision.RevisionId, RevisionRootSha256,
            Job.CampaignId, Job.WorkUnitId,
            EnterpriseDiscoveryTransferContract.Decimal(Job.AttemptNumber),
            Job.WorkInputSha256, Job.PipelineSha256,
            StagePlanSha256, StageArtifactSha256,
            NodeId, LeaseId, SealSha256, SourceRecordCount);
    }

    /// <summary>Bind a record candidate without trusting its server-pinned fields.</summary>
    public bool Matches(EnterpriseDiscoveryCompletionRequest? request)
    {
        try {
            Validate();
            // A null or invalid request yields false before any field is read. The work input hash
            // is recomputed from request.Work rather than read from the request, so a candidate
            // cannot supply its own value.
            return request?.IsValid == true &&
                Job.Revision == request.Work.Revision &&
                RevisionRootSha256 == request.Work.RevisionRootSha256 &&
                Job.CampaignId == request.Work.CampaignId &&
                Job.WorkUnitId == request.Work.WorkUnitId &&
                Job.AttemptNumber == request.AttemptNumber &&
                Job.WorkInputSha256 ==
                    EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(request.Work) &&
                StagePlanSha256 == request.Work.StagePlanSha256 &&
                StageArtifactSha256 == request.Work.StageArtifactSha256 &&
                NodeId == request.Lease.NodeId && LeaseId == request.Lease.LeaseId &&
                SealSha256 == request.SealSha256 &&
                SourceRecordCount == request.RecordCount;
        } catch (Exception exception) when (
            exception is ArgumentException or WorkspaceRevisionContractException) {
            // Only these two validation exception types become false; any other exception
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// The generated record ToString would print every property, so this override keeps the pinned
    /// identities out of logs.
    /// </summary>
    public override string ToString() =>
        "Retained discovery failure subject (identities omitted)";
}

/// <summary>Compare-and-swap coordinates for the current server posture.</summary>
public sealed record EnterpriseDiscoveryRetainedFailurePosture(
    string CampaignVersion, int CurrentAttemptNumber,
    string WorkState, bool? CompleteServerSeal,
    bool? ConsumerTransferExists, bool? ActiveDeliveryRecovery,
    string? ExistingReceiptSha256)
{
    public void Validate()
    {
        // CampaignVersion must be a position of at least 1, and WorkState must be one of the seven
        // listed strings, compared exactly; for example, "Leased" is rejected.
        if (EnterpriseDiscoveryTransferContract.Position(CampaignVersion) < 1 ||
            CurrentAttemptNumber < 1 || WorkState is not ("queued" or "leased" or
                "failed" or "recovery-required" or "completed" or "cancelled" or
                "quarantined")) {
            throw new ArgumentException("Invalid retained discovery posture.");
        }
        // A null receipt is allowed, but a non-null receipt must be a SHA-256 digest.
        if (ExistingReceiptSha256 is not null)
            WorkspaceRevisionHash.RequireSha256(ExistingReceiptSha256);
    }
}

/// <summary>Client choice; the action verb selects one reason.</summary>
public sealed record EnterpriseDiscoveryRetainedFailureSelection(string Reason)
{
    public void Validate()
    {
        // Exactly three reasons are accepted, and the comparison is case-sensitive.
        if (Reason is not ("source-policy-mismatch" or "source-result-invalid" or
            "operator-stop")) {
            throw new ArgumentException("Invalid retained discovery failure reason.");
        }
    }
}

public sealed record EnterpriseDiscoveryRetainedFailureCommand(
    EnterpriseDiscoveryRetainedFailureSelection Selection,
    string Confirmation, string RequestId)
{
    public void Validate()
    {
        if (Selection is null) throw new ArgumentException("Missing retained failure selection.");
        Selection.Validate();
        // Confirmation must have the shape of a SHA-256 digest.
        WorkspaceRevisionHash.RequireSha256(Confirmation);
        WorkspaceRevisionText.RequireIdentity(RequestId, 128);
    }

    public string Identity(EnterpriseDiscoveryRetainedFailureSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        Validate();
        // subject.Identity() also validates the subject, so both records are checked before
        // hashing, and changing any subject field changes the command identity.
        return WorkspaceRevisionWorkInputDigest.Compute(
            "discovery-retained-failure-command-v1", subject.Identity(), Selection.Reason,
            Confirmation, RequestId);
    }

    /// <summary>
    /// Keeps Confirmation out of the generated record text.
    /// </summary>
    public override string ToString() =>
        "Retained discovery failure command (confirmation omitted)";
}
