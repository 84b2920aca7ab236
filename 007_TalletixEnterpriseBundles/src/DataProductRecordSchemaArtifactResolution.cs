/*
 * Holds the result of resolving a record schema: acceptance, failure code and message, revision
 * root hash and UTF-8 schema bytes.
 */
namespace Talletix.Enterprise.Bundles;

public sealed record DataProductRecordSchemaArtifactResolution(
    bool Accepted,
    string FailureCode,
    string Message,
    string? RevisionRootSha256,
    byte[]? RecordSchemaUtf8)
{
    /// <summary>
    /// A rejection sets both the revision root and the schema bytes to null.
    /// </summary>
    public static DataProductRecordSchemaArtifactResolution Reject(
        string code,
        string message) =>
        new(false, code, message, null, null);
}
