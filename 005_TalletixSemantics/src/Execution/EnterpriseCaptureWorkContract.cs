using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

public static partial class EnterpriseCaptureWorkContract
{
    /// <summary>
    /// A capture record is valid when it names this operation and a normalized revision, its
    /// campaign is "capture-" plus its capture digest in the "initial" batch, its family follows
    /// its profile, its target domain is normalized, and every digest and identity is sound.
    /// </summary>
    public static bool IsValid(EnterpriseCaptureWorkBinding? work)
    {
        if (work is null || work.Operation != Operation || work.Revision is null || work.Revision.Validate().Count != 0 ||
            work.Revision != work.Revision.Normalize() || work.CampaignId != "capture-" + work.CaptureSha256 ||
            work.BatchId != "initial" || work.WorkUnitId != "capture" || work.ConsumerGeneration < 0 ||
            work.StageArtifactLength is < 1 or > WorkspaceDiscoveryRevisionStageContract.MaximumArtifactBytes ||
            !CampaignTargetDomain.TryNormalize(work.TargetDomain, out var domain) || domain != work.TargetDomain) return false;
        try
        {
            if (Family(work.CaptureProfile) != work.ExecutionFamily) return false;
            foreach (var hash in new[] { work.RevisionRootSha256, work.CaptureSha256, work.PlanSha256, work.GrantSha256,
                work.OriginalWorkInputSha256, work.StagePlanSha256, work.StageArtifactSha256 })
                WorkspaceRevisionHash.RequireSha256(hash);
            WorkspaceRevisionText.RequireIdentity(work.ExtractorId, 256);
            WorkspaceRevisionText.RequireIdentity(work.ConsumerId, 128);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or WorkspaceRevisionContractException) { return false; }
    }
}
