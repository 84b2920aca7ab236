/*
 * Holds an accept-or-reject result with a failure code and message, plus the revision root,
 * pipeline plan and UTF-8 record schema bytes.
 */
using Talletix.Semantics.Pipelines;

namespace Talletix.Enterprise.Bundles;

public sealed record DataProductMaterializationArtifactResolution(
    bool Accepted,
    string FailureCode,
    string Message,
    string? RevisionRootSha256,
    DataProductPipelinePlan? PipelinePlan,
    byte[]? RecordSchemaUtf8)
{
    /// <summary>
    /// A rejection sets the revision root, pipeline plan and schema bytes all to null.
    /// </summary>
    public static DataProductMaterializationArtifactResolution Reject(
        string code,
        string message) =>
        new(false, code, message, null, null, null);
}
