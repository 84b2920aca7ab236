namespace Talletix.Enterprise.Release;

/// <summary>A release build refused or failed; Code is a stable release-* failure code.</summary>
public sealed class WorkspaceRevisionReleaseException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}

/// <summary>Fixed values of the release input and spool formats.</summary>
public static class WorkspaceRevisionReleaseSchema
{
    public const string ReviewRequestSchema = "talletix.enterprise.workspace-revision-release-review.mvp";
    public const int Sha256ByteCount = 32;
    public const int MaximumModeledClosures = 128;
    public const int MaximumReviewShards = 4096;
    public const int MaximumShardEntries = 65_536;
}
