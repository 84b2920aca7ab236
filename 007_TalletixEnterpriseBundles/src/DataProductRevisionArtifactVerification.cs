/*
 * Holds a revision verification result with failure details, the revision root hash and a count of
 * pipeline plans.
 */
namespace Talletix.Enterprise.Bundles;

public sealed record DataProductRevisionArtifactVerification(
    bool Accepted,
    string FailureCode,
    string Message,
    string? RevisionRootSha256,
    int PipelinePlanCount)
{
    /// <summary>
    /// A rejection reports a null revision root and a plan count of zero.
    /// </summary>
    public static DataProductRevisionArtifactVerification Reject(
        string code,
        string message) =>
        new(false, code, message, null, 0);
}
